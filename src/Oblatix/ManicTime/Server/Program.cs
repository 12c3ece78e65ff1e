/*
 * Starts the server: opens the data folder, makes sure the cipher keys exist, builds an Autofac
 * container of shared services, optionally creates the first administrator, then configures and
 * runs the ASP.NET Core pipeline on a child scope of that container. The keys are set before the
 * container is built, so services that encrypt or decrypt, such as the data-protection repository
 * and the bearer handler, find AesCipher and TripleDesCipher ready. Startup services from the
 * container start once the application has started and stop when it begins stopping; the container
 * is disposed after the app has stopped.
 */
using System.Security.Cryptography;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication;
using Oblatix.ManicTime.Infrastructure.Paths;
using Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Workplace;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Server.Workplaces;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Starts the server: --data FOLDER (default ./data), --urls, and --add-admin EMAIL PASSWORD to make the first administrator.
/// </summary>
public partial class Program
{
    /// <summary>
    /// The server role that AddAdministratorAsync adds the new administrator to.
    /// </summary>
    public const int AdministratorsRoleId = 1;

    public static async Task Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Read from configuration, so --data on the command line sets it; the DataFolder
        // constructor creates the folder and copies in any missing default files.
        var dataFolder = new DataFolder(builder.Configuration["data"] ?? "./data");
        var settings = new GlobalAppSettings(dataFolder);
        // Runs before any service can use a cipher; keys are generated on the first start and read
        // back on every start.
        await SetKeysAsync(settings);

        var containerBuilder = new ContainerBuilder();
        // Logging and the HTTP context accessor go into the container itself because services
        // built there, such as UserAccessor, depend on them.
        containerBuilder.Populate(new ServiceCollection().AddLogging(a => a.AddConsole()).AddHttpContextAccessor());
        containerBuilder.RegisterInstance(dataFolder);
        containerBuilder.RegisterInstance(settings);
        // Each listed type becomes one shared instance, resolvable as itself and as every
        // interface it implements, e.g. UserAccessor also serves IUserAccessor and
        // IAuthorizationTokenAccessor.
        containerBuilder.RegisterTypes(
                typeof(UserDatabase), typeof(ServerRoleDatabase), typeof(TeamDatabase), typeof(LeaveService), typeof(LeaveTypeDatabase),
                typeof(AnnualLeaveDatabase), typeof(WindowsUserFinder), typeof(TimelineService), typeof(PasswordHasher), typeof(TokenGenerator),
                typeof(ScreenshotsDiagnosticsService), typeof(UserAccessor), typeof(MultitenancySettings), typeof(NotificationService),
                typeof(TagCombinationListDatabase), typeof(AssignmentUpdaterFactory), typeof(LicenseResolver), typeof(RefusingLicenseInfoSource),
                typeof(LicenseWriter), typeof(WebCatKeyClient), typeof(AuthorizationReader), typeof(TeamMembersChecker), typeof(UserService),
                typeof(VisibleUsersChecker), typeof(ServerTagTimelineService), typeof(TagImportService), typeof(TimelineLockService),
                typeof(DayWorkplaceSummaryReader), typeof(GetWorkplaceReportRequestHandler), typeof(LeaveControllerService),
                typeof(AutofacDataProtectionRepository), typeof(PrimaryTeamsStartupService))
            .AsSelf().AsImplementedInterfaces().SingleInstance();
        // The key provider is chosen on first resolve: the cloud provider when multitenancy is
        // enabled, otherwise the hashed one.
        containerBuilder.Register<IWebCatApiKeyProvider>(c => c.Resolve<IMultitenancySettings>().Enabled
                ? new CloudWebCatApiKeyProvider(c.Resolve<GlobalAppSettings>(), c.Resolve<ILogger<CloudWebCatApiKeyProvider>>())
                : new HashedWebCatApiKeyProvider(c.Resolve<IServiceProvider>()))
            .SingleInstance();
        containerBuilder.RegisterModule<MyTimelinesModule>();
        containerBuilder.RegisterPrimaryTeams();
        var container = containerBuilder.Build();

        // --add-admin takes the next two arguments as email and password and runs before the web
        // host starts; the server then starts as usual.
        var addAdmin = Array.IndexOf(args, "--add-admin");
        if (addAdmin >= 0)
            await AddAdministratorAsync(container, args[addAdmin + 1], args[addAdmin + 2]);

        // The host's own registrations go into a child scope of the prebuilt container, so
        // controllers resolve container services and share its singletons.
        builder.Host.UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(container));
        // Removes the host's logging providers; container services keep the console logging
        // registered above.
        builder.Logging.ClearProviders();
        builder.Services.AddControllers().AddNewtonsoftJson();
        builder.Services.AddContainerKeyRepository(container);
        builder.Services.AddAuthentication(BearerAuthenticationHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, BearerAuthenticationHandler>(BearerAuthenticationHandler.SchemeName, null);
        builder.Services.AddAuthorization();
        // Read once at startup; without authentication.tokenPath the token endpoint is /api/token.
        builder.Services.Configure<RopcgOptions>(a => a.TokenPath = settings.GetSnapshot().Get<string>("authentication.tokenPath") ?? "/api/token");
        builder.Services.AddSingleton<IUris, Uris>();

        var app = builder.Build();
        // The token middlewares run ahead of authentication; AnswerErrorsAsync comes after
        // authorization, so it wraps the mapped controllers and UI requests but not the middleware
        // before it.
        app.UseMiddleware<RopcgResponseMiddleware>();
        app.UseMiddleware<RopcgMiddleware>();
        app.UseAuthentication();
        app.UseUi();
        app.UseAuthorization();
        app.Use(AnswerErrorsAsync);
        app.MapControllers();
        app.MapUiRequests();

        // Only startup services registered in the container are run.
        var startupServices = container.Resolve<IEnumerable<IStartupService>>();
        // Task.WaitAll blocks the lifetime callback until every startup service has finished;
        // failures surface as an AggregateException.
        app.Lifetime.ApplicationStarted.Register(() => Task.WaitAll(startupServices.Select(a => a.StartAsync(CancellationToken.None)).ToArray()));
        app.Lifetime.ApplicationStopping.Register(() => Task.WaitAll(startupServices.Select(a => a.StopAsync(CancellationToken.None)).ToArray()));
        await app.RunAsync();
        // Reached after RunAsync returns at shutdown, disposing the container's singletons.
        await container.DisposeAsync();
    }

    /// <summary>
    /// The keys for AesCipher and TripleDesCipher are made once, as hex in the settings.
    /// </summary>
    private static async Task SetKeysAsync(GlobalAppSettings settings)
    {
        // Only the AES key is checked; when it is missing all three values are generated and
        // committed together.
        if (settings.GetSnapshot().Get<string>("security.aesKey") == null)
        {
            using var updater = await settings.GetUpdaterForGlobalScopeAsync();
            // 32 random bytes make a 256-bit AES key, 16 the IV and 24 a three-key Triple DES key,
            // stored as 64, 32 and 48 hex characters.
            updater.Set("security.aesKey", Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
            updater.Set("security.aesIv", Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
            updater.Set("security.tripleDesKey", Convert.ToHexString(RandomNumberGenerator.GetBytes(24)));
            await updater.CommitAsync();
        }

        // A fresh snapshot is taken so that keys committed just above are seen.
        var snapshot = settings.GetSnapshot();
        AesCipher.SetKey(CharCodeConverter.ToByteArray(snapshot.Get<string>("security.aesKey"))!);
        AesCipher.SetIv(CharCodeConverter.ToByteArray(snapshot.Get<string>("security.aesIv"))!);
        TripleDesCipher.SetKey(CharCodeConverter.ToByteArray(snapshot.Get<string>("security.tripleDesKey"))!);
    }

    /// <summary>
    /// Invites, activates and makes an administrator the user EMAIL, unless that user exists already.
    /// </summary>
    internal static async Task AddAdministratorAsync(ILifetimeScope container, string email, string password)
    {
        var userService = container.Resolve<UserService>();
        var tokenGenerator = container.Resolve<TokenGenerator>();
        // The same lock secret goes into both the invitation and the later unlock call.
        var lockSecret = tokenGenerator.Generate();
        var invitation = userService.CreateUserSource(email, email, lockSecret: lockSecret);
        // An existing user makes the command change nothing, so repeating --add-admin on later
        // starts adds no second account.
        if (await userService.GetAsync(invitation, CancellationToken.None) != null)
            return;

        var user = await userService.CreateUserAsync(invitation, CancellationToken.None);
        // Sets the password and two new tokens on the user just created.
        await userService.UnlockUserAsync(
            userService.CreateUserSource(email, email, password, tokenGenerator.Generate(), tokenGenerator.Generate(), lockSecret),
            CancellationToken.None
        );
        // Adds the new user as a server-wide member, without a team, of role 1.
        await container.Resolve<ServerRoleDatabase>().AddMemberAsync(AdministratorsRoleId, new ServerRoleMember(user!.UserId), CancellationToken.None);
    }

    /// <summary>
    /// Turns the three known exceptions into JSON errors with the message as error:
    /// NotFoundException gives 404, OperationValidationException 400 and
    /// UnauthorizedAccessException 403; any other exception passes on unchanged.
    /// </summary>
    private static async Task AnswerErrorsAsync(HttpContext context, RequestDelegate next)
    {
        try
        {
            await next(context);
        }
        catch (Exception e) when (e is NotFoundException or OperationValidationException or UnauthorizedAccessException)
        {
            context.Response.StatusCode = e switch { NotFoundException => 404, OperationValidationException => 400, _ => 403 };
            await context.Response.WriteAsJsonAsync(new { error = e.Message });
        }
    }
}
