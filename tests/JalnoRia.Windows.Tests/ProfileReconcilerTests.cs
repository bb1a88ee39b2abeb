/*
 * Checks how ProfileReconciler merges the control plane's profile list into the stored settings.
 * Managed profiles are added, updated or removed to follow the list, the user's own profiles are
 * left alone, and the configuration version is recorded. MatchesPublishedManifest reports whether
 * the stored managed profiles already equal a manifest.
 */
using JalnoRia.Windows.Models;
using JalnoRia.Windows.Services;
using Xunit;

namespace JalnoRia.Windows.Tests;

public sealed class ProfileReconcilerTests
{
    private static readonly Guid Kept = Guid.NewGuid();
    private static readonly Guid Dropped = Guid.NewGuid();
    private static readonly Guid Added = Guid.NewGuid();

    [Fact]
    public void ReconcileAddsUpdatesAndRemovesManagedProfilesAndKeepsOwnOnes()
    {
        var own = new ProfileEntry { Name = "Mine", Url = "https://127.0.0.1/mine.json" };
        var settings = new AppSettings
        {
            ControlPlaneConfigurationVersion = 1,
            Profiles = [own, Managed(Kept, 1), Managed(Dropped, 1)]
        };
        ControlPlaneProfile[] profiles =
        [
            new(Kept, "Office", 2, "https://127.0.0.1/office.json"),
            new(Added, "Branch", 1, "https://127.0.0.1/branch.ovpn", "openVpn")
        ];

        // First call: Added is added, Kept is updated from revision 1 to 2, and Dropped is
        // removed, so each count is one and the change flag is true. A second call with the same
        // input changes nothing.
        Assert.Equal(new ProfileReconciliationResult(1, 1, 1, true), ProfileReconciler.Reconcile(settings, profiles, 2));
        Assert.Equal(new ProfileReconciliationResult(0, 0, 0, false), ProfileReconciler.Reconcile(settings, profiles, 2));

        Assert.Equal(2, settings.ControlPlaneConfigurationVersion);
        // The own profile stays first and Kept keeps its place, while Added is appended. Own
        // entries are identified by Id, managed ones by ManagedProfileId.
        Assert.Equal([own.Id, Kept.ToString(), Added.ToString()], settings.Profiles.Select(entry => entry.ManagedProfileId ?? entry.Id));
        var kept = settings.Profiles[1];
        // The update clears the cached config and its validation time along with the new URL and
        // name.
        Assert.Equal((2L, "Office", "https://127.0.0.1/office.json", null, null), (kept.ManagedRevision, kept.Name, kept.Url, kept.CachedConfigJson, kept.CachedConfigValidatedAt));
        var added = settings.Profiles[2];
        // The engine name is taken from the published profile. Where none is given, as for Kept,
        // the assertion does not check it.
        Assert.Equal((true, 1L, "Branch", "openVpn", "https://127.0.0.1/branch.ovpn"), (added.IsManaged, added.ManagedRevision, added.Name, added.Engine, added.Url));
    }

    [Fact]
    public void ManifestMatchesOnlyTheSameVersionProfilesAndRevisions()
    {
        var settings = new AppSettings
        {
            ControlPlaneConfigurationVersion = 4,
            Profiles = [new ProfileEntry { Name = "Mine" }, Managed(Kept, 2)]
        };

        // A match needs the same configuration version, the same set of managed ids, and the same
        // revisions. The own profile is ignored, and an extra published profile breaks the match.
        Assert.True(ProfileReconciler.MatchesPublishedManifest(settings, [new(Kept, "Office", 2, "")], 4));
        Assert.False(ProfileReconciler.MatchesPublishedManifest(settings, [new(Kept, "Office", 2, "")], 5));
        Assert.False(ProfileReconciler.MatchesPublishedManifest(settings, [new(Kept, "Office", 3, "")], 4));
        Assert.False(ProfileReconciler.MatchesPublishedManifest(settings, [new(Kept, "Office", 2, ""), new(Added, "Branch", 1, "")], 4));
    }

    /// <summary>
    /// Managed entries start with a cached config and a validation time, so the test can see both
    /// cleared by an update.
    /// </summary>
    private static ProfileEntry Managed(Guid id, long revision) => new()
    {
        IsManaged = true,
        ManagedProfileId = id.ToString(),
        ManagedRevision = revision,
        Name = "Old",
        Url = "https://127.0.0.1/old.json",
        CachedConfigJson = "{}",
        CachedConfigValidatedAt = DateTimeOffset.UtcNow
    };
}
