/*
 * Serves the admin setup page that produces the tracker client's deployment settings. Get returns
 * the stored deployment content. CheckUser reports whether a client account would be accepted:
 * under ManicTime authentication it looks up a ManicTime user, and otherwise it validates Windows
 * credentials against the local machine or a domain. Post builds a new DeploymentFileDto from the
 * form, saves it through a global-scope updater and returns it as a downloadable JSON file. Every
 * action first asserts the CreateSetup operation on the caller's token. When the form does not
 * update the client password, CheckUser and Post both reuse the password already stored in the
 * deployment content.
 */
using System.Runtime.Versioning;
using DirectoryServices = System.DirectoryServices.AccountManagement;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Helpers;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController : Controller
{
    /// <summary>
    /// Supplies the caller's token, which each action checks before doing anything else.
    /// </summary>
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    /// <summary>
    /// Source of settings snapshots for reads and of the global-scope updater that Post uses to
    /// save.
    /// </summary>
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;
    private readonly ILogger<SetupController> _logger;

    public SetupController(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings,
        IUserDatabase userDatabase,
        ILogger<SetupController> logger)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _userDatabase = userDatabase;
        _logger = logger;
    }

    [Authorize, HttpGet, Route("")]
    public DeploymentFileDto Get()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        var deploymentFileContent = _globalAppSettings.GetSnapshot().GetDeploymentContent();
        deploymentFileContent.Validate(true);

        return deploymentFileContent;
    }

    [Authorize, HttpGet, Route("checkUser")]
    public async Task<object> CheckUser(string clientUsername, string clientPassword,
        bool updateClientPassword, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        // An empty username is rejected before any lookup, whichever authentication type is
        // configured.
        if (string.IsNullOrEmpty(clientUsername))
        {
            return ClientValidStatus.Invalid;
        }

        var serverSettings = _globalAppSettings.GetSnapshot();
        // On this branch the password argument is ignored. The result depends only on whether
        // ManicTime users exist under the lower-cased key and whether one of them is unlocked.
        if (serverSettings.AuthenticationType() == AppSettingsAuthenticationTypes.ManicTime)
        {
            // authenticated with user pass which is didgesent by web and is used here to match user in db
            var users = await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(ServerUser.TypeManicTime, clientUsername.ToLower()),
                cancellationToken);
            if (users.Length == 0)
            {
                return ClientValidStatus.Invalid;
            }

            // A null LockSecret means unlocked. If users exist but all are locked, the result is
            // Locked. If more than one unlocked user matches, SingleOrDefault throws, and this
            // branch is outside the try block.
            var user = users.SingleOrDefault(_ => _.LockSecret == null);
            return user != null ? ClientValidStatus.Valid : ClientValidStatus.Locked;
        }

        var parts = clientUsername.Split('\\');
        if (parts.Length != 2)
        {
            return ClientValidStatus.Invalid;
        }

        try
        {
            if (!updateClientPassword)
            {
                // edit mode user could not change password of logged user
                var deploymentFileContent = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                deploymentFileContent.Validate(false);
                // Replaces whatever password was submitted with the stored one, or null if the
                // stored content has no server section.
                clientPassword = deploymentFileContent?.Server?.Password;
            }

            return CheckWindowsUser(parts[0], parts[1], clientPassword) ? ClientValidStatus.Valid : ClientValidStatus.Invalid;
        }
        catch (Exception e)
        {
            // Failures here, including reading the stored settings, are logged and reported as
            // Invalid rather than thrown.
            _logger.LogError(e, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    [Authorize, HttpPost, Route("")]
    public async Task<object> Post([FromBody] SetupPostViewModel model, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        var deploymentFileContent = new DeploymentFileDto();
        // Paths is set only for the "custom" option with a non-empty folder. Otherwise it stays
        // null and is left out of the JSON output.
        if (model.DataFolderOption == "custom")
        {
            if (!string.IsNullOrEmpty(model.DataFolder))
            {
                deploymentFileContent.Paths = new ClientSettingsPathsDto
                {
                    DataDir = model.DataFolder
                };
            }
        }

        // A missing or whitespace-only URL leaves Server null, so no username, token or password
        // is written either.
        if (!string.IsNullOrEmpty(model.ServerUrl?.Trim()))
        {
            var server = new ClientSettingsServerDto {Url = model.ServerUrl.Trim()};

            if (model.SendAsFollowingUser)
            {
                // ManicTime authentication sends the matching unlocked user's token instead of a
                // password. AccessToken is null when no unlocked user is found.
                if (_globalAppSettings.GetSnapshot().AuthenticationType() == AppSettingsAuthenticationTypes.ManicTime &&
                    !string.IsNullOrEmpty(model.ClientUsername?.Trim()))
                {
                    server.Username = model.ClientUsername.Trim();

                    var users =
                        await _userDatabase.GetAsync(
                            UserDatabaseQuery.All.WithUserTypeAndKey(ServerUser.TypeManicTime,
                                model.ClientUsername.ToLower()),
                            CancellationToken.None);
                    var user = users.SingleOrDefault(_ => _.LockSecret == null);
                    server.AccessToken = user != null ? user.Token : null;
                }
                else if (_globalAppSettings.GetSnapshot().AuthenticationType() != AppSettingsAuthenticationTypes.ManicTime)
                {
                    if (!string.IsNullOrEmpty(model.ClientUsername?.Trim()))
                    {
                        server.Username = model.ClientUsername.Trim();
                        if (!string.IsNullOrEmpty(server.Username))
                        {
                            // The submitted password is stored as given, without trimming.
                            if (model.UpdateClientPassword)
                            {
                                server.Password = model.ClientPassword;
                            }
                            else
                            {
                                // edit mode user could not change password of logged user
                                var deploymentFileContentPassword = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                                deploymentFileContentPassword.Validate(false);
                                server.Password = deploymentFileContentPassword?.Server?.Password;
                            }
                        }
                        else
                        {
                            server.Password = null;
                        }
                    }
                }
            }

            deploymentFileContent.Server = server;
        }

        // Validation runs on the finished object, so the saved content and the downloaded content
        // are the same.
        deploymentFileContent.Validate();
        deploymentFileContent._override = "forbid";

        // The updater is disposed after the commit. CancellationToken.None keeps an aborted
        // request from interrupting the save.
        using (var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None))
        {
            updater.SetDeploymentContent(deploymentFileContent);
            await updater.CommitAsync(CancellationToken.None);
        }

        Response.ContentType = MediaTypes.ApplicationJson;
        // Makes the browser save the response as a file with this name instead of displaying it.
        Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");
        // Null properties are omitted and names are camel-cased. For example, the DataDir property
        // would be written as "dataDir".
        return Json(deploymentFileContent, new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        });
    }


    /// <summary>
    /// A domain equal to this machine's name, compared case-insensitively, selects local accounts.
    /// Any other value is treated as a domain name. Errors are logged and reported as false.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string domain, string user, string pass)
    {
        var contextType = domain.EqualsIgnoringCase(Environment.MachineName)
            ? DirectoryServices.ContextType.Machine
            : DirectoryServices.ContextType.Domain;

        try
        {
            using (var principalContext = new DirectoryServices.PrincipalContext(contextType, domain))
            {
                return principalContext.ValidateCredentials(user, pass);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error checking Windows user {user}", user);
            return false;
        }
    }
}
