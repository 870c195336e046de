namespace Garsator.Core;

/// <summary>
/// GARSATOR has three front doors, but they are not three products. A build is a production
/// client or a development client, and config may move that base between production
/// and sandbox. Dev builds also get a small <see cref="EnvironmentKind.Custom"/> escape
/// hatch for local Worker development.
/// </summary>
public sealed record AppEnvironment(EnvironmentKind Kind, Uri? CustomUrl = null)
{
    /// <summary>The worker the shipped app is wired to.</summary>
    public static readonly Uri ProductionUrl = new("https://app.example/");

    /// <summary>The sandbox worker.</summary>
    public static readonly Uri SandboxUrl = new("https://sandbox.example/");

    /// <summary>The production worker.</summary>
    public static AppEnvironment Production { get; } = new(EnvironmentKind.Production);

    /// <summary>The sandbox worker.</summary>
    public static AppEnvironment Sandbox { get; } = new(EnvironmentKind.Sandbox);

    /// <summary>
    /// Debug builds open on the sandbox, releases on production. Config may then override
    /// in either direction.
    /// </summary>
    public static AppEnvironment Default(bool devBuild) => devBuild ? Sandbox : Production;

    /// <summary>The serialised name: production, sandbox, or custom.</summary>
    public string Name => Kind.ToString().ToLowerInvariant();

    /// <summary>Human label.</summary>
    public string DisplayName => Kind == EnvironmentKind.Custom ? "Custom URL" : Kind.ToString();

    /// <summary>The worker URL this environment talks to.</summary>
    public Uri Url => Kind switch
    {
        EnvironmentKind.Production => ProductionUrl,
        EnvironmentKind.Sandbox => SandboxUrl,
        EnvironmentKind.Custom => CustomUrl!,
        _ => null!
    };

    /// <summary>
    /// Production, sandbox, or a dev-only absolute URL. Unknown text falls back to
    /// the build default rather than guessing.
    /// </summary>
    public static AppEnvironment Parse(string? value, bool devBuild)
    {
        // Null, blank and mixed-case text all meet this switch; a null value reaches no case and
        // falls through to the URL test below.
        switch (value?.Trim().ToLowerInvariant())
        {
            case "production":
                return Production;
            case "sandbox":
                return Sandbox;
        }
        // Only dev builds accept a custom URL, and only absolute http or https ones; a release
        // build given a URL gets the production default.
        if (devBuild && Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var url)
            && (url.Scheme == Uri.UriSchemeHttps || url.Scheme == Uri.UriSchemeHttp))
            return new AppEnvironment(EnvironmentKind.Custom, url);
        // Anything unrecognised lands here, so a bad config value never throws and never yields a
        // null Url.
        return Default(devBuild);
    }

    /// <summary>The value stored in config and echoed to JavaScript.</summary>
    public string Serialize() => Kind == EnvironmentKind.Custom && CustomUrl != null
        ? CustomUrl.ToString() : Name;
}
