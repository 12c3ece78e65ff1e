/*
 * Serves the leave screens under ui-api/leave. Most actions pass request values straight to
 * LeaveControllerService and return its models unchanged. Where an action's userId is optional,
 * the signed-in user's id from the accessor is used in its place, and timestamp strings from the
 * client are parsed with RandomSequence.Parse before being passed on. Deletion goes directly to
 * LeaveService, and the approver list is built here from the user database and the authorization
 * reader.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave
{
    /// <summary>
    /// Authorize covers every action, and no action here checks per-operation rights, so any rule
    /// beyond being signed in must come from the services called.
    /// </summary>
    [Authorize]
    [Route("ui-api/leave")]
    public class LeaveController : Controller
    {
        private readonly IUserAccessor _userAccessor;
        private readonly LeaveService _leaveService;
        private readonly LeaveControllerService _leaveControllerService;
        private readonly AuthorizationReader _authorizationReader;
        private readonly IUserDatabase _userDatabase;

        public LeaveController(IUserAccessor userAccessor,
            LeaveService leaveService,
            LeaveControllerService leaveControllerService,
            AuthorizationReader authorizationReader,
            IUserDatabase userDatabase)
        {
            _userAccessor = userAccessor;
            _leaveService = leaveService;
            _leaveControllerService = leaveControllerService;
            _authorizationReader = authorizationReader;
            _userDatabase = userDatabase;
        }

        [HttpGet]
        [Route("")]
        public Task<LeaveWithUserAndDateTimeModel> Get(int id, CancellationToken cancellationToken)
        {
            return _leaveControllerService.GetWithUserAsync(id, cancellationToken);
        }

        [HttpPost]
        [Route("edit")]
        public async Task<EditLeaveResponse> Edit(int? id, int? userId, DateOnly from, DateOnly to, int typeId, int? approverId, string timestamp, CancellationToken cancellationToken)
        {
            // Omitting userId saves the leave for the caller. The result is wrapped in
            // EditLeaveResponse, unlike the delete-request actions, which return EditLeaveResult
            // bare.
            var result = await _leaveControllerService.SaveAsync(id, userId ?? _userAccessor.User.UserId, from, to, typeId, approverId, RandomSequence.Parse(timestamp), cancellationToken);
            return new EditLeaveResponse(result);
        }

        [HttpGet]
        [Route("currentUserAll")]
        public Task<LeaveWithUserAndDateTimeModel[]> GetAllForCurrentUser(int year, CancellationToken cancellationToken)
        {
            // The user id always comes from the accessor, so a caller can list only their own
            // leaves for the year.
            return _leaveControllerService.GetLeavesForYearForCurrentUserAsync(year, _userAccessor.User.UserId, cancellationToken);
        }

        [HttpPost]
        [Route("delete")]
        public async Task Delete(int id)
        {
            // No cancellation token reaches this action, and CancellationToken.None is passed, so
            // a dropped request does not cancel the delete. The false argument is passed as given.
            await _leaveService.DeleteAsync(id, false, CancellationToken.None);
        }

        [HttpPost]
        [Route("requestDelete")]
        public async Task<EditLeaveResult> RequestDelete(int id, int approverId, string timestamp, CancellationToken cancellationToken)
        {
            // The timestamp is parsed the same way as in Edit before the service is asked to
            // record the delete request.
            var result = await _leaveControllerService.RequestDelete(id, approverId, RandomSequence.Parse(timestamp), cancellationToken);
            return result;
        }

        [HttpPost]
        [Route("cancelDeleteLeaveRequest")]
        public async Task<EditLeaveResult> CancelDeleteLeaveRequest(int? id, string timestamp, CancellationToken cancellationToken)
        {
            var result = await _leaveControllerService.CancelDeleteRequest(id, RandomSequence.Parse(timestamp), cancellationToken);
            return result;
        }

        [HttpGet]
        [Route("leaveLegendForUsers")]
        public Task<AttendanceLegend> GetLeaveLegendForUser(int year)
        {
            // Built for the caller only, and with no cancellation token passed on.
            return _leaveControllerService.CreatePersonalLeaveLegendDataAsync(year, _userAccessor.User.UserId);
        }

        [HttpGet]
        [Route("approverList")]
        public async Task<LeaveUserModel[]> GetApproverList(CancellationToken cancellationToken)
        {
            // Every user is loaded first, then narrowed to those authorized for EditLeave on the
            // server resource, so the work grows with the size of the user table.
            var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken);
            var approvers = await _authorizationReader.GetAuthorizedUsersAsync(ResourceKey.Server, Operation.EditLeave, allUsers, cancellationToken);
            return approvers.Select(LeaveUserModel.Create).ToArray();
        }

        [HttpGet]
        [Route("leaveSummaryForYear")]
        public Task<LeaveDaysByUserByLeaveTypeForYearModel[]> GetLeaveSummaryData(int year, CancellationToken cancellationToken)
        {
            // No user id is passed, unlike the per-user actions, so the summary covers whatever
            // users the service includes.
            return _leaveControllerService.GetLeaveSummaryDataAsync(year, cancellationToken);
        }

        [HttpGet]
        [Route("newAnnualLeaveSummary")]
        public async Task<NewAnnualLeaveSummaryModel> GetNewAnnualLeaveSummaryAsync(int? userId, DateOnly newLeaveFrom, DateOnly newLeaveTo, int? ignoreLeaveId, CancellationToken cancellationToken = default)
        {
            var interval = Interval.Create(newLeaveFrom, newLeaveTo);
            // A missing userId falls back to the caller. ignoreLeaveId is forwarded unchanged with
            // the interval built from the two dates.
            var result = await _leaveControllerService.GetNewAnnualLeaveSummaryAsync(userId ?? _userAccessor.User.UserId, interval, ignoreLeaveId, cancellationToken);
            return result;
        }
    }
}
