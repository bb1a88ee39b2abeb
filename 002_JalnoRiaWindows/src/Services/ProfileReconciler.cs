/*
 * Merges the control plane's published profile list into the settings, matching entries by the
 * profile id parsed from ManagedProfileId. MatchesPublishedManifest is a read-only check that the
 * stored configuration version and every managed revision already agree with the manifests.
 * Reconcile adds, updates and removes managed entries, then stamps the new configuration version.
 * Entries with IsManaged false are never matched, changed or removed by either method.
 */
using JalnoRia.Windows.Models;

namespace JalnoRia.Windows.Services;

/// <summary>
/// Brings the managed entries of the settings in line with the published profiles; the user's own
/// entries are left alone.
/// </summary>
public static class ProfileReconciler
{
    public static bool MatchesPublishedManifest(
        AppSettings settings,
        IReadOnlyCollection<ControlPlaneProfileManifest> manifests,
        long configurationVersion)
    {
        var managed = settings.Profiles.Where(entry => entry.IsManaged).ToList();
        // The version must match too, so a version change alone makes this false even when every
        // revision agrees. For example, manifests {A rev 3, B rev 5} match two managed entries
        // only when those entries carry A at revision 3 and B at revision 5.
        return settings.ControlPlaneConfigurationVersion == configurationVersion
            && managed.Count == manifests.Count
            && manifests.All(manifest => managed.Any(entry =>
                IsManagedProfile(entry, manifest.ProfileId) && entry.ManagedRevision == manifest.Revision));
    }

    public static ProfileReconciliationResult Reconcile(
        AppSettings settings,
        IReadOnlyCollection<ControlPlaneProfile> profiles,
        long configurationVersion)
    {
        var added = 0;
        var updated = 0;
        foreach (var profile in profiles)
        {
            // Only managed entries are searched, so a user entry is never overwritten, even if its
            // ManagedProfileId parses to a published id.
            var entry = settings.Profiles.FirstOrDefault(item => item.IsManaged && IsManagedProfile(item, profile.ProfileId));
            if (entry is null)
            {
                settings.Profiles.Add(new ProfileEntry
                {
                    IsManaged = true,
                    ManagedProfileId = profile.ProfileId.ToString(),
                    ManagedRevision = profile.Revision,
                    Name = profile.Name,
                    Engine = profile.Engine,
                    Url = profile.SourceUrl
                });
                added++;
                continue;
            }

            // A new revision or source URL means the cached config came from the old source, so
            // the cache is cleared below. A rename or an engine change alone keeps the cache.
            var sourceChanged = entry.ManagedRevision != profile.Revision || entry.Url != profile.SourceUrl;
            if (!sourceChanged && entry.Name == profile.Name && entry.Engine == profile.Engine)
            {
                continue;
            }

            if (sourceChanged)
            {
                entry.CachedConfigJson = null;
                entry.CachedConfigValidatedAt = null;
            }

            entry.ManagedRevision = profile.Revision;
            entry.Name = profile.Name;
            entry.Engine = profile.Engine;
            entry.Url = profile.SourceUrl;
            updated++;
        }

        // This runs after the loop, so entries added above survive. Any managed entry whose id
        // matches no published profile is removed, including one whose ManagedProfileId does not
        // parse.
        var removed = settings.Profiles.RemoveAll(entry =>
            entry.IsManaged && !profiles.Any(profile => IsManagedProfile(entry, profile.ProfileId)));
        // A version change with no entry changes still counts. For example, added, updated and
        // removed are all 0, stored version 7 and given version 8 give changed = true.
        var changed = added + updated + removed > 0 || settings.ControlPlaneConfigurationVersion != configurationVersion;
        settings.ControlPlaneConfigurationVersion = configurationVersion;
        return new ProfileReconciliationResult(added, updated, removed, changed);
    }

    /// <summary>
    /// A null or malformed id never matches, because TryParse fails.
    /// </summary>
    private static bool IsManagedProfile(ProfileEntry entry, Guid profileId)
        => Guid.TryParse(entry.ManagedProfileId, out var id) && id == profileId;
}
