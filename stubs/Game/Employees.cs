// Stand-in for the game's workers (Il2CppScheduleOne.Employees).
using UnityEngine;

namespace Il2CppScheduleOne.Employees
{
    public class Employee : MonoBehaviour
    {
    }
}
