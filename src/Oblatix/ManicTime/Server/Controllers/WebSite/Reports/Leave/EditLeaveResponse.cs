namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave
{
    /// <summary>
    /// Holds the leave edit result.
    /// </summary>
    public record EditLeaveResponse(EditLeaveResult? EditLeaveResult);
}
