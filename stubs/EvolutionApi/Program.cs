// Stand-in for the Evolution Companion HTTP backend (and for the game server and Steam sign-in):
// an in-memory ASP.NET Core app seeded from seed.json, listening on loopback only.
// Start: dotnet run --project stubs/EvolutionApi -- --urls http://127.0.0.1:5080
namespace EvolutionApi;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Builds the stand-in with every area's routes; tests call it with --urls http://127.0.0.1:0 and start it in-process.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton(StandInState.Load(Path.Combine(AppContext.BaseDirectory, "seed.json")));
        builder.Services.ConfigureHttpJsonOptions(options => StandInJson.Configure(options.SerializerOptions));
        builder.Services.AddStandInAuth();

        var app = builder.Build();
        app.UseAuthentication();
        app.UseAuthorization();

        // One line per area; each area's routes live in <Area>Routes.cs.
        app.MapAuthRoutes();
        app.MapShellRoutes();
        app.MapGameStateRoutes();
        app.MapMapRoutes();
        app.MapAdminRoutes();
        app.MapMarketRoutes();
        app.MapBulletinRoutes();
        app.MapSkinRoutes();
        return app;
    }
}
