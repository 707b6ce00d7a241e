/*
 * Exception type for a RoboCylinder value outside its permitted range; the test step reports it as
 * an out-of-limit move.
 */
using System;

namespace RoboCylinderManager.Models.Exceptions;

public class RoboCylinderOutOfRangeException : Exception
{
    public RoboCylinderOutOfRangeException() { }
    public RoboCylinderOutOfRangeException(string message) : base(message) { }
    public RoboCylinderOutOfRangeException(string message, Exception innerException) : base(message, innerException) { }
}
