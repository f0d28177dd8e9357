// Stand-in for the game's workers (Il2CppScheduleOne.Employees): an employee with its id and
// names, walking to where it is sent (it arrives at once here) and marked working.
using UnityEngine;

namespace Il2CppScheduleOne.Employees
{
    public enum EEmployeeType { Botanist, Chemist, Packager, Cleaner }

    public class Employee : NPCs.NPC
    {
        public System.Guid GUID = System.Guid.NewGuid();
        public EEmployeeType EmployeeType;
        public bool IsWorking { get; private set; }
        public void MarkIsWorking() { IsWorking = true; }
        public bool IsAnyWorkInProgress() => false;
        public void SetDestination(Vector3 position, bool teleportIfFail = true) { transform.position = position; }
    }
}
