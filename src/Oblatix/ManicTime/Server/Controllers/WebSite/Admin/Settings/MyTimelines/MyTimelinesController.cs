/*
 * Exposes one authorized POST endpoint, ui-api/myTimelines/merge. It passes the timeline key and
 * cancellation token straight to MyTimelinesControllerService, which merges that timeline into the
 * server tag timeline; the controller keeps no state of its own.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

[Authorize]
[Route("ui-api/myTimelines")]
public class MyTimelinesController : Controller
{
    private readonly MyTimelinesControllerService _myTimelinesControllerService;

    public MyTimelinesController(MyTimelinesControllerService myTimelinesControllerService)
    {
        _myTimelinesControllerService = myTimelinesControllerService;
    }

    [HttpPost]
    [Route("merge")]
    public Task Merge(string timelineKey, CancellationToken cancellationToken)
    {
        return _myTimelinesControllerService.MergeTimelineIntoServerTagTimelineAsync(timelineKey, cancellationToken);
    }
}
