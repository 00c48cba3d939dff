using System.Reflection;

namespace Privabex.App.Utilities;

/// <summary>
/// Resolves the app version for display. Prefer <see cref="Display"/> (cached) in hot paths such as
/// Settings view construction — avoids repeated reflection.
/// </summary>
public static class AppVersionInfo
{
	#region Constants

	private static readonly Lazy<string> CachedDisplay = new(ResolveFromAssembly);

	#endregion

	#region Public Properties

	public static string Display => CachedDisplay.Value;

	#endregion

	#region Public Methods

	/// <summary>
	/// Strips source-control metadata from <see cref="AssemblyInformationalVersionAttribute"/> for UI.
	/// </summary>
	/// <param name="rawVersion">Raw version string from assembly metadata.</param>
	/// <returns>Version suitable for display (no <c>+sha</c> suffix).</returns>
	public static string ForDisplay(string? rawVersion)
	{
		string? trimmedVersion = rawVersion?.Trim();

		if (string.IsNullOrEmpty(trimmedVersion))
		{
			return string.Empty;
		}

		int metadataSeparatorIndex = trimmedVersion.IndexOf('+');

		if (metadataSeparatorIndex >= 0)
		{
			return trimmedVersion[..metadataSeparatorIndex].TrimEnd();
		}

		return trimmedVersion;
	}

	/// <summary>
	/// Resolves a display version, falling back to a three-segment assembly version when
	/// <paramref name="informationalVersion"/> is missing or empty.
	/// </summary>
	/// <param name="informationalVersion">Informational version from assembly metadata.</param>
	/// <param name="assemblyVersion">Assembly version; used as fallback.</param>
	/// <returns>Display string or empty when neither source is usable.</returns>
	public static string Resolve(string? informationalVersion, Version? assemblyVersion)
	{
		string display = ForDisplay(informationalVersion);

		if (!string.IsNullOrEmpty(display))
		{
			return display;
		}

		if (assemblyVersion is not null)
		{
			return $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}";
		}

		return string.Empty;
	}

	/// <summary>
	/// Reads assembly metadata once per process (Lazy). Safe to call from multiple views.
	/// </summary>
	private static string ResolveFromAssembly()
	{
		try
		{
			Assembly? entryAssembly = Assembly.GetEntryAssembly() ?? typeof(AppVersionInfo).Assembly;

			if (entryAssembly is null)
			{
				return string.Empty;
			}

			return Resolve(
				entryAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
				entryAssembly.GetName().Version);
		}
		catch
		{
			return string.Empty;
		}
	}

	#endregion
}
