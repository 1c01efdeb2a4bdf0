/*
 * Describes one build (bundle identifier, version, commit, cloud build number and Unity version)
 * that is stored as JSON in a text asset under Resources and read back once per process.
 * CreateFromUnityCloudBuildManifest fills the fields from a manifest dictionary when the asset is
 * made, and Current parses the asset on first access and keeps it in a static field. Members
 * marked JsonIgnore are left out of that JSON.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using LitJson_UnsafeDoNotReferenceDirectly;

public class BuildInfo
{
    public string BundleIdentifier;
    public string BundleVersion;
    public string CommitSHA;
    public string UCBBuildNumber;
    public string UnityVersion;

    /// <summary>
    /// IMPORTANT: Must match the filename. Appears in Resources directory.
    /// </summary>
    [JsonIgnore]
    public const string BuildInfoAssetFilename = "ellevik-buildinfo-json";

    /// <summary>
    /// Appears in the __BuildAssets directory.
    /// </summary>
    [JsonIgnore]
    private const string BuildInfoAssetPathFormat = "__BuildAssets/Resources/{0}.txt";

    [JsonIgnore]
    public static string BuildInfoAssetPath = string.Format(BuildInfoAssetPathFormat, BuildInfoAssetFilename);

    [JsonIgnore]
    public string Version
    {
        get
        {
            // Built once and cached; e.g. BundleVersion "1.2" with a 40-character CommitSHA gives
            // "1.2 (" plus its first 8 characters plus ")". CommitSHA needs at least 8 characters
            // or Append throws.
            if (versionString == null)
                versionString = new StringBuilder(BundleVersion.Length + CommitSHA.Length + 4)
                    .Append(BundleVersion).Append(" (").Append(CommitSHA, 0, 8).Append(")")
                    .ToString();
            return versionString;
        }
    }

    private string versionString;

    public static BuildInfo CreateFromUnityCloudBuildManifest(string bundleIdentifier, string bundleVersion, Dictionary<string, object> manifestValues)
    {
        return new BuildInfo
        {
            BundleIdentifier = bundleIdentifier,
            BundleVersion = bundleVersion,
            CommitSHA = manifestValues["scmCommitId"].ToString(),
            UCBBuildNumber = manifestValues["buildNumber"].ToString(),
            UnityVersion = manifestValues["unityVersion"].ToString()
        };
    }

    private static BuildInfo _currentBuildInfo;

    private static BuildInfo ReadFromSerializedAsset()
    {
        // Resources.Load takes the bare asset name without folder or extension, so
        // BuildInfoAssetFilename is passed rather than BuildInfoAssetPath; a missing asset yields
        // null and the next line throws.
        var textAsset = (TextAsset)Resources.Load(BuildInfoAssetFilename);
        return JsonUtils.Parse<BuildInfo>(textAsset.text);
    }

    [JsonIgnore]
    public static BuildInfo Current
    {
        get
        {
            if (_currentBuildInfo == null)
                _currentBuildInfo = ReadFromSerializedAsset();
            return _currentBuildInfo;
        }
    }
    
    /// <summary>
    /// Initial reading of build info from build contents is expensive and runs on UI thread.
    /// Call from Start to load it early.
    /// </summary>
    public static void EnsureCurrentIsLoaded()
    {
        if (_currentBuildInfo == null)
        {
            // Reading Current is what triggers the load; the log line is only the means of
            // touching it.
            Console.WriteLine("Freak Racing version " + BuildInfo.Current.Version);
        }
    }
}
