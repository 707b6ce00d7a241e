namespace RoboCylinderManager.Enums
{
    /// <summary>
    /// INC equals PUSH | REVERSE, so it cannot be told apart from those two bits combined.
    /// </summary>
    [System.Flags]
    public enum ControlFlag
    {
        NONE = 0,
        PUSH = 1,
        REVERSE = 2,
        INC = 3,
    }
}
