// Stand-in for the game's workers (Il2CppScheduleOne.Employees): an employee with its id and
// names, walking to where it is sent (it arrives at once here); marking it working changes nothing
// that is read here.
using UnityEngine;

namespace Il2CppScheduleOne.Employees
{
    public enum EEmployeeType { Botanist, Chemist, Packager, Cleaner }

    public class Employee : NPCs.NPC
    {
        public System.Guid GUID = System.Guid.NewGuid();
        public EEmployeeType EmployeeType;
        public void MarkIsWorking() { }
        public bool IsAnyWorkInProgress() => false;
        public void SetDestination(Vector3 position, bool teleportIfFail = true) { transform.position = position; }
    }
}
