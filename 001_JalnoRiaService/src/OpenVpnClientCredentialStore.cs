/*
 * Checks an OpenVPN client profile against a fixed policy, and keeps per-profile credential
 * material encrypted on disk. Inspect converts all line endings to newlines and splits the text
 * into inline PEM blocks and directive name/value pairs. It then applies structural and policy
 * checks, and it parses the inline certificate and key only when every other check has passed.
 * OpenVpnCredentialStore serializes material to JSON, encrypts it with machine-scope DPAPI and
 * writes it through a temporary file that is renamed into place; Load reverses these steps, and
 * DeleteExcept removes files for profiles that are no longer kept. ServiceFilePermissions gives
 * the credential directory and each file a protected ACL that grants access only to LocalSystem
 * and Administrators.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalnoRia.Service;

internal static partial class OpenVpnProfileValidator
{
    /// <summary>
    /// The limit counts UTF-8 bytes, not characters: 256 × 1024 = 262,144 bytes, so text made of
    /// multi-byte characters is rejected at fewer characters than that.
    /// </summary>
    internal const int MaximumProfileBytes = 256 * 1024;

    /// <summary>
    /// This is a case-insensitive allow-list: a directive name that is neither here nor in
    /// ForbiddenDirectives gets a "not supported" error. compress and data-ciphers-fallback are not
    /// listed, so they fail here as well as in their own check.
    /// </summary>
    private static readonly HashSet<string> AllowedDirectives = new(StringComparer.OrdinalIgnoreCase)
    {
        "allow-compression",
        "auth",
        "auth-nocache",
        "auth-retry",
        "auth-user-pass",
        "ca",
        "cert",
        "cipher",
        "client",
        "comp-lzo",
        "connect-retry",
        "connect-timeout",
        "data-ciphers",
        "dev",
        "dev-type",
        "explicit-exit-notify",
        "float",
        "hand-window",
        "ignore-unknown-option",
        "key",
        "key-direction",
        "link-mtu",
        "mssfix",
        "mute",
        "mute-replay-warnings",
        "nobind",
        "persist-key",
        "persist-tun",
        "ping",
        "ping-restart",
        "proto",
        "pull",
        "push-peer-info",
        "rcvbuf",
        "redirect-gateway",
        "remote",
        "remote-cert-tls",
        "remote-random",
        "reneg-sec",
        "resolv-retry",
        "route",
        "route-delay",
        "route-method",
        "server-poll-timeout",
        "setenv",
        "sndbuf",
        "tls-auth",
        "tls-crypt",
        "tls-version-min",
        "tun-mtu",
        "verb"
    };

    /// <summary>
    /// This set is checked before the allow-list, so these names get the more specific "forbidden"
    /// message; none of them appears in AllowedDirectives.
    /// </summary>
    private static readonly HashSet<string> ForbiddenDirectives = new(StringComparer.OrdinalIgnoreCase)
    {
        "askpass",
        "daemon",
        "down",
        "down-pre",
        "ipchange",
        "log",
        "log-append",
        "management",
        "management-client",
        "management-external-key",
        "management-query-passwords",
        "plugin",
        "route-up",
        "script-security",
        "status",
        "up",
        "up-delay",
        "up-restart",
        "writepid"
    };

    /// <summary>
    /// Collects every problem instead of stopping at the first, except for the three early returns
    /// on empty, oversized or NUL-containing text. validationTime defaults to now and is used only
    /// for the certificate validity window. The returned mode is CertificateAndCredentials whenever
    /// an auth-user-pass line exists, even if the profile is otherwise invalid.
    /// </summary>
    public static OpenVpnProfileInspection Inspect(
        string config,
        DateTimeOffset? validationTime = null)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(config))
        {
            return new OpenVpnProfileInspection(
                false,
                ["OpenVPN profile is empty."],
                OpenVpnAuthenticationMode.CertificateOnly);
        }
        if (Encoding.UTF8.GetByteCount(config) > MaximumProfileBytes)
        {
            return new OpenVpnProfileInspection(
                false,
                ["OpenVPN profile is larger than 256 KB."],
                OpenVpnAuthenticationMode.CertificateOnly);
        }
        // A NUL character is treated as binary content and is rejected before any parsing.
        if (config.IndexOf('\0') >= 0)
        {
            return new OpenVpnProfileInspection(
                false,
                ["OpenVPN profile contains binary data."],
                OpenVpnAuthenticationMode.CertificateOnly);
        }
        var blocks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var directives = new List<(string Name, string Value)>();
        string? currentBlock = null;
        var currentContent = new StringBuilder();
        // CRLF must be replaced before lone CR; in the other order each Windows line break would
        // become two lines and add blank lines inside inline blocks.
        foreach (var rawLine in config.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n'))
        {
            var line = rawLine.Trim();
            // Inside an inline block, every line is content until the matching closing tag, so
            // directives and opening tags there are not interpreted.
            if (currentBlock is not null)
            {
                if (line.Equals($"</{currentBlock}>", StringComparison.OrdinalIgnoreCase))
                {
                    // The first block with a given name is kept; a repeated block only adds an
                    // error, and its content is discarded.
                    if (!blocks.TryAdd(currentBlock, currentContent.ToString()))
                    {
                        errors.Add($"OpenVPN profile contains duplicate <{currentBlock}> blocks.");
                    }
                    currentBlock = null;
                    currentContent.Clear();
                }
                else
                {
                    // The untrimmed rawLine is appended so PEM content keeps its original spacing.
                    currentContent.AppendLine(rawLine);
                }
                continue;
            }

            // Only the five tags in InlineOpeningTag open a block, and only when the whole trimmed
            // line is the tag. Any other <...> line falls through, is parsed as a directive and
            // fails the allow-list.
            var openingTag = InlineOpeningTag().Match(line);
            if (openingTag.Success)
            {
                // Stored lowercased, which is the spelling shown in the duplicate and unclosed
                // error messages.
                currentBlock = openingTag.Groups[1].Value.ToLowerInvariant();
                continue;
            }
            // Blank lines and lines that start with # or ; are comments and are skipped.
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';'))
            {
                continue;
            }
            if (line.StartsWith("</", StringComparison.Ordinal))
            {
                errors.Add("OpenVPN profile contains an unmatched inline-block closing tag.");
                continue;
            }

            // The name is the text before the first space or tab, and the value is the trimmed
            // rest; e.g. "remote host 1194" gives ("remote", "host 1194").
            var separator = line.IndexOfAny([' ', '\t']);
            var name = (separator < 0 ? line : line[..separator]).Trim();
            var value = separator < 0 ? "" : line[(separator + 1)..].Trim();
            directives.Add((name, value));
            // Every directive is recorded even when it is rejected, so the policy checks below
            // still see it.
            if (ForbiddenDirectives.Contains(name))
            {
                errors.Add($"OpenVPN directive '{name}' is forbidden in managed profiles.");
            }
            else if (!AllowedDirectives.Contains(name))
            {
                errors.Add($"OpenVPN directive '{name}' is not supported by CorpWork.");
            }
        }
        // The text ended while a block was still open, so that block's collected content is never
        // added to blocks.
        if (currentBlock is not null)
        {
            errors.Add($"OpenVPN inline block <{currentBlock}> is not closed.");
        }

        // The policy checks below run whatever errors came before, so one profile can report many
        // problems.
        RequireFlag("client", directives, errors);
        RequireValue("dev", "tun", directives, errors);
        if (!directives.Any(item =>
            item.Name.Equals("remote", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(item.Value)))
        {
            errors.Add("OpenVPN profile does not contain a remote server.");
        }
        // ca, cert and key must each come from an inline block; a directive line naming one of
        // them is accepted only when its whole value is [inline].
        foreach (var required in new[] { "ca", "cert", "key" })
        {
            if (!blocks.ContainsKey(required))
            {
                errors.Add($"OpenVPN profile must contain inline <{required}> material.");
            }
            if (directives.Any(item =>
                item.Name.Equals(required, StringComparison.OrdinalIgnoreCase) &&
                !item.Value.Equals("[inline]", StringComparison.OrdinalIgnoreCase)))
            {
                errors.Add($"External OpenVPN '{required}' files are not allowed.");
            }
        }
        if (!blocks.ContainsKey("tls-auth") && !blocks.ContainsKey("tls-crypt"))
        {
            errors.Add("OpenVPN profile must contain inline <tls-auth> or <tls-crypt> material.");
        }
        // For tls-auth and tls-crypt only the first word must be [inline], so a trailing argument
        // such as "tls-auth [inline] 1" is accepted.
        foreach (var tlsKeyDirective in directives.Where(item =>
            item.Name.Equals("tls-auth", StringComparison.OrdinalIgnoreCase) ||
            item.Name.Equals("tls-crypt", StringComparison.OrdinalIgnoreCase)))
        {
            if (!FirstValue(tlsKeyDirective.Value).Equals("[inline]", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add($"External OpenVPN '{tlsKeyDirective.Name}' files are not allowed.");
            }
        }
        // At least one remote-cert-tls line whose first word is server is required.
        if (!directives.Any(item =>
            item.Name.Equals("remote-cert-tls", StringComparison.OrdinalIgnoreCase) &&
            FirstValue(item.Value).Equals("server", StringComparison.OrdinalIgnoreCase)))
        {
            errors.Add("OpenVPN profile must verify the remote as a server certificate.");
        }
        var authUserPass = directives.Where(item =>
                item.Name.Equals("auth-user-pass", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // auth-user-pass is accepted only with no value; any value is rejected. Whether the
        // directive is present at all decides the authentication mode returned below.
        if (authUserPass.Any(item => !string.IsNullOrWhiteSpace(item.Value)))
        {
            errors.Add("External OpenVPN authentication files are not allowed.");
        }
        // compress and data-ciphers-fallback are rejected in any form, and comp-lzo is accepted
        // only with the exact value "no". A bare "comp-lzo" has an empty value, so it is rejected
        // too.
        if (directives.Any(item =>
                item.Name.Equals("compress", StringComparison.OrdinalIgnoreCase) ||
                item.Name.Equals("data-ciphers-fallback", StringComparison.OrdinalIgnoreCase)) ||
            directives.Any(item =>
                item.Name.Equals("comp-lzo", StringComparison.OrdinalIgnoreCase) &&
                !item.Value.Equals("no", StringComparison.OrdinalIgnoreCase)))
        {
            errors.Add("Managed OpenVPN profiles cannot enable compression or non-DCO cipher fallback.");
        }
        // allow-compression may be left out, but if present its value must be exactly "no".
        if (directives.Any(item =>
            item.Name.Equals("allow-compression", StringComparison.OrdinalIgnoreCase) &&
            !item.Value.Equals("no", StringComparison.OrdinalIgnoreCase)))
        {
            errors.Add("Managed OpenVPN profiles require 'allow-compression no'.");
        }
        // Each data-ciphers line is split on ':', e.g. "A:B" gives two names, and the line passes
        // if OpenVpnSession.IsDcoCompatibleCipher accepts any one of them. A profile without
        // data-ciphers is not checked here.
        foreach (var dataCipher in directives.Where(item =>
            item.Name.Equals("data-ciphers", StringComparison.OrdinalIgnoreCase)))
        {
            var ciphers = dataCipher.Value
                .Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (!ciphers.Any(OpenVpnSession.IsDcoCompatibleCipher))
            {
                errors.Add("Managed OpenVPN profiles must offer a DCO-compatible AEAD cipher.");
            }
        }
        // Only UV_ID and UV_NAME may be set; the variable name is the first word of the value.
        foreach (var setEnv in directives.Where(item =>
            item.Name.Equals("setenv", StringComparison.OrdinalIgnoreCase)))
        {
            var variable = FirstValue(setEnv.Value);
            if (!variable.Equals("UV_ID", StringComparison.OrdinalIgnoreCase) &&
                !variable.Equals("UV_NAME", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add($"OpenVPN setenv variable '{variable}' is not allowed.");
            }
        }
        // Certificate parsing runs only on an otherwise error-free profile, which guarantees that
        // the cert and key blocks used by the indexer exist.
        if (errors.Count == 0)
        {
            ValidateCertificateAndKey(
                blocks["cert"],
                blocks["key"],
                validationTime ?? DateTimeOffset.UtcNow,
                errors);
        }

        // Repeated messages, such as the same unsupported directive appearing twice, are collapsed
        // while first-seen order is kept.
        return new OpenVpnProfileInspection(
            errors.Count == 0,
            errors.Distinct(StringComparer.Ordinal).ToArray(),
            authUserPass.Length == 0
                ? OpenVpnAuthenticationMode.CertificateOnly
                : OpenVpnAuthenticationMode.CertificateAndCredentials);
    }

    /// <summary>
    /// Adds to errors instead of throwing, and turns any parse failure into one generic message.
    /// </summary>
    private static void ValidateCertificateAndKey(
        string certificatePem,
        string privateKeyPem,
        DateTimeOffset validationTime,
        List<string> errors)
    {
        try
        {
            using var certificate = X509Certificate2.CreateFromPem(certificatePem.AsSpan());
            // Both sides are converted to UTC before comparing, and a time equal to either bound
            // counts as valid.
            if (validationTime.UtcDateTime < certificate.NotBefore.ToUniversalTime() ||
                validationTime.UtcDateTime > certificate.NotAfter.ToUniversalTime())
            {
                errors.Add("The OpenVPN client certificate is not currently valid.");
            }
            // Returns null for a non-RSA certificate, which the combined check below reports as a
            // mismatch.
            using var certificatePublicKey = certificate.GetRSAPublicKey();
            using var privateKey = RSA.Create();
            privateKey.ImportFromPem(privateKeyPem.AsSpan());
            var certificateParameters = certificatePublicKey?.ExportParameters(false);
            var keyParameters = privateKey.ExportParameters(false);
            // The key matches only when both the modulus and the public exponent equal the
            // certificate's; only public parameters are exported from either side.
            if (certificatePublicKey is null ||
                certificateParameters is null ||
                !certificateParameters.Value.Modulus.AsSpan().SequenceEqual(keyParameters.Modulus) ||
                !certificateParameters.Value.Exponent.AsSpan().SequenceEqual(keyParameters.Exponent))
            {
                errors.Add("The OpenVPN certificate and private key do not match or are not RSA.");
            }
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            errors.Add("The OpenVPN certificate or private key is invalid.");
        }
    }

    private static void RequireFlag(
        string name,
        List<(string Name, string Value)> directives,
        List<string> errors)
    {
        // Passes if the name appears at all, with or without a value.
        if (!directives.Any(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            errors.Add($"OpenVPN profile does not contain required '{name}'.");
        }
    }

    private static void RequireValue(
        string name,
        string expected,
        List<(string Name, string Value)> directives,
        List<string> errors)
    {
        // Passes when any line with this name has expected as its first word: "dev tun" passes,
        // while "dev tun0" and "dev tap" fail.
        if (!directives.Any(item =>
            item.Name.Equals(name, StringComparison.OrdinalIgnoreCase) &&
            FirstValue(item.Value).Equals(expected, StringComparison.OrdinalIgnoreCase)))
        {
            errors.Add($"CorpWork supports only OpenVPN '{name} {expected}' profiles.");
        }
    }

    private static string FirstValue(string value)
    {
        // Returns the first space- or tab-separated word, or an empty string for a blank value.
        return value.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Matches a trimmed line that is exactly one of the five inline opening tags, in any letter
    /// case; group 1 holds the tag name.
    /// </summary>
    [GeneratedRegex(
        "^<(ca|cert|key|tls-auth|tls-crypt)>$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex InlineOpeningTag();
}

internal sealed class OpenVpnCredentialStore
{
    /// <summary>
    /// Fixed extra entropy passed to both Protect and Unprotect; data saved with one value cannot
    /// be read back with another.
    /// </summary>
    private static readonly byte[] OptionalEntropy =
        Encoding.UTF8.GetBytes("VALLALIO-CorpWork-OpenVPN-v1");

    private readonly string _directory;

    public OpenVpnCredentialStore(string? directory = null)
    {
        // A null or blank directory falls back to ServicePaths.OpenVpnCredentialDirectory.
        _directory = string.IsNullOrWhiteSpace(directory)
            ? ServicePaths.OpenVpnCredentialDirectory
            : directory;
    }

    /// <summary>
    /// Writes to a uniquely named temporary file, secures it, then renames it over
    /// &lt;guid&gt;.bin, so Load never reads a partly written file. The LocalMachine scope lets any
    /// process on this computer decrypt the data, so the file ACL is what limits who can read it.
    /// </summary>
    public void Save(Guid profileId, OpenVpnCredentialMaterial material)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("OpenVPN credentials require Windows DPAPI.");
        }

        ServiceFilePermissions.EnsureSecureDirectory(_directory);
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(material, JsonOptions.Default);
        byte[]? encrypted = null;
        string? temporaryPath = null;
        try
        {
            encrypted = ProtectedData.Protect(
                plaintext,
                OptionalEntropy,
                DataProtectionScope.LocalMachine);
            var finalPath = GetPath(profileId);
            temporaryPath = Path.Combine(
                _directory,
                $".{profileId:N}.{Guid.NewGuid():N}.tmp");
            File.WriteAllBytes(temporaryPath, encrypted);
            ServiceFilePermissions.ApplySecureFileAcl(temporaryPath);
            File.Move(temporaryPath, finalPath, overwrite: true);
            // The temporary file no longer exists after the move; clearing the path stops the
            // finally block from trying to delete it.
            temporaryPath = null;
            ServiceFilePermissions.ApplySecureFileAcl(finalPath);
        }
        finally
        {
            // Reached only when something failed before the move. Delete errors are swallowed so
            // that the original exception propagates, and DeleteExcept later removes such leftover
            // files.
            if (temporaryPath is not null)
            {
                try
                {
                    File.Delete(temporaryPath);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
            // The plaintext and ciphertext buffers are zeroed on every path, including failures.
            CryptographicOperations.ZeroMemory(plaintext);
            if (encrypted is not null)
            {
                CryptographicOperations.ZeroMemory(encrypted);
            }
        }
    }

    /// <summary>
    /// A missing file surfaces as the exception thrown by File.ReadAllBytes. A decryption failure,
    /// and JSON that deserializes to null, both become InvalidDataException.
    /// </summary>
    public OpenVpnCredentialMaterial Load(Guid profileId)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("OpenVPN credentials require Windows DPAPI.");
        }

        var encrypted = File.ReadAllBytes(GetPath(profileId));
        byte[]? plaintext = null;
        try
        {
            plaintext = ProtectedData.Unprotect(
                encrypted,
                OptionalEntropy,
                DataProtectionScope.LocalMachine);
            return JsonSerializer.Deserialize<OpenVpnCredentialMaterial>(plaintext, JsonOptions.Default)
                ?? throw new InvalidDataException("Stored OpenVPN credentials are empty.");
        }
        catch (CryptographicException)
        {
            throw new InvalidDataException(
                "Stored OpenVPN credentials cannot be decrypted on this computer.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(encrypted);
            if (plaintext is not null)
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
    }

    /// <summary>
    /// Deletes &lt;guid&gt;.bin files whose id is not in retainedProfileIds, along with leftover
    /// temporary files; names that do not parse as N-format GUIDs are left alone. A missing
    /// directory means there is nothing to delete, and it is not created.
    /// </summary>
    public void DeleteExcept(IReadOnlySet<Guid> retainedProfileIds)
    {
        ArgumentNullException.ThrowIfNull(retainedProfileIds);
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("OpenVPN credentials require Windows DPAPI.");
        }
        if (!Directory.Exists(_directory))
        {
            return;
        }

        // The ACL of the existing directory is reset before any file is deleted.
        ServiceFilePermissions.EnsureSecureDirectory(_directory);
        foreach (var file in Directory.EnumerateFiles(_directory, "*.bin", SearchOption.TopDirectoryOnly))
        {
            if (Guid.TryParseExact(
                    Path.GetFileNameWithoutExtension(file),
                    "N",
                    out var profileId) && !retainedProfileIds.Contains(profileId))
            {
                File.Delete(file);
            }
        }

        // Clean up temporary files left by a failed Save. Valid temporary names
        // are ".<profile guid>.<operation guid>.tmp" – any other file remains untouched.
        foreach (var file in Directory.EnumerateFiles(_directory, ".*.tmp", SearchOption.TopDirectoryOnly))
        {
            if (IsTemporaryCredentialPath(file))
            {
                File.Delete(file);
            }
        }
    }

    private static bool IsTemporaryCredentialPath(string path)
    {
        // Empty parts are dropped, so ".<guid>.<guid>.tmp" gives three parts; a name with any
        // extra dot fails the count check.
        var parts = Path.GetFileName(path).Split('.', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 3 &&
               parts[2].Equals("tmp", StringComparison.OrdinalIgnoreCase) &&
               Guid.TryParseExact(parts[0], "N", out _) &&
               Guid.TryParseExact(parts[1], "N", out _);
    }

    internal string GetPath(Guid profileId)
    {
        // The N format is 32 hex digits without hyphens, the same format DeleteExcept parses back.
        return Path.Combine(_directory, $"{profileId:N}.bin");
    }
}

/// <summary>
/// Replaces ACLs with protected ones: inherited entries are dropped, and only LocalSystem and
/// Administrators get FullControl.
/// </summary>
internal static class ServiceFilePermissions
{
    public static void EnsureSecureDirectory(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Service ACLs require Windows.");
        }
        Directory.CreateDirectory(path);
        var security = new DirectorySecurity();
        // Protection with preserveInheritance false discards inherited rules, so the parent's
        // permissions no longer apply here.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        AddRules(security);
        new DirectoryInfo(path).SetAccessControl(security);
    }

    public static void ApplySecureFileAcl(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Service ACLs require Windows.");
        }
        var security = new FileSecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        AddRules(security, directory: false);
        new FileInfo(path).SetAccessControl(security);
    }

    private static void AddRules(FileSystemSecurity security, bool directory = true)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Service ACLs require Windows.");
        }
        // On directories the rules are inherited by child files and folders; file rules carry no
        // inheritance flags.
        foreach (var sid in new[]
                 {
                     WellKnownSidType.LocalSystemSid,
                     WellKnownSidType.BuiltinAdministratorsSid
                 })
        {
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl,
                directory
                    ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit
                    : InheritanceFlags.None,
                PropagationFlags.None,
                AccessControlType.Allow));
        }
    }
}
