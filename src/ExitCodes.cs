/*
 * Outcomes of argument parsing; Main maps Error to -1 and Help to 0.
 */
namespace TaskRunner;

public enum ExitCodes
{
    Error = -1,
    Ok = 0,
    Help = 1,
}
