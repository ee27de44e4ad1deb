/*
 * Error levels for the service, numbered 0 to 3 in order.
 */
namespace BriraRex.Analyzer.Service.Shared;

public enum OnError
{
    UserIsNotNotified                       = 0,
    UserIsNotified,
    SystemRestartedLastGoodConfiguraion,
    SystemAttemptStartWithGoodConfiguration,
}
