/*
 * Values for operation results, service status and whether a child service starts automatically.
 */
namespace ModernAppService.Loopback
{
    public enum ServiceResultType
    {
        Success,
        Failed
    }

    public enum ServiceStatus
    {
        Stop,
        Run
    }

    public enum ServiceRunType
    {
        Manual,
        AutoRun
    }
}
