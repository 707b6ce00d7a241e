/*
 * Combinable move options; for example, PUSH | INC equals 5.
 */
namespace RoboCylinderManager.Enums
{
    [System.Flags]
    public enum ControlFlag
    {
        NONE = 0,
        PUSH = 1,
        REVERSE = 2,
        INC = 4,
    }
}
