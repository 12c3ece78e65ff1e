namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
/// Started when the host starts and stopped when it stops.
/// </summary>
public interface IStartupService
{
    Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
}

public record StartupServiceStartResult(bool Succeeded)
{
    public static readonly StartupServiceStartResult Success = new(true);
}
