/*
 * Profile entry listed in a lease payload, carrying a SourceUrlSha256 string in place of the URL.
 */
namespace JalnoRia.Windows.Models;

public sealed record ControlPlaneProfileManifest(
    Guid ProfileId,
    string Name,
    long Revision,
    string SourceUrlSha256,
    string Engine = "singBox");
