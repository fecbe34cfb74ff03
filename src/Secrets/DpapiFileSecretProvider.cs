/*
 * Keeps per-owner key/value secrets in one JSON file per owner, encrypted as a whole with Windows
 * DPAPI under the current user. Every read and write goes through a single SemaphoreSlim, and
 * SetAsync loads, edits and saves under one hold of it. A missing, empty or undecryptable file
 * reads as an empty set, and saves go through a temporary file that is then moved over the real
 * one.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using InterviewCopilot.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace InterviewCopilot.Core.Secrets;

/// <summary>
/// DPAPI-encrypted JSON-per-user secrets store. One file per OwnerId under the
/// configured base directory, named {ownerId}.json. The plaintext is:
/// {
///   "SchemaVersion": 1,
///   "OwnerId": "local-user",
///   "Entries": { "key": "value", … }
/// }
/// The whole document is DPAPI-encrypted using CurrentUser scope.
/// </summary>
public sealed class DpapiFileSecretProvider : ISecretProvider
{
    private readonly string _baseDir;
    private readonly ILogger<DpapiFileSecretProvider> _logger;
    /// <summary>
    /// Serializes file access within this instance only, not across instances or processes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    // A decryption failure is logged only once until a later read succeeds,
    // so repeated reads of an unreadable file don't flood the log.
    private bool _decryptFailureLogged;

    private sealed class SecretsFile
    {
        public int SchemaVersion { get; set; } = 1;
        public string OwnerId { get; set; } = "local-user";
        public Dictionary<string, string> Entries { get; set; }
    }

    public DpapiFileSecretProvider(string baseDir, ILogger<DpapiFileSecretProvider> logger)
    {
        _baseDir = baseDir ?? throw new ArgumentNullException(nameof(baseDir));
        _logger = logger;
        // Created up front so the first save has a directory to write into; an existing directory
        // is left as is.
        Directory.CreateDirectory(_baseDir);
    }

    private string PathFor(UserContext user) => Path.Combine(_baseDir, Sanitize(user.OwnerId) + ".json");

    /// <summary>
    /// Replaces each character the platform forbids in file names with '_', so separators in an
    /// OwnerId end up as part of a single file name.
    /// </summary>
    internal static string Sanitize(string s)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            sb.Append(invalid.Contains(c) ? '_' : c);
        }

        return sb.ToString();
    }

    public async Task<string> GetAsync(UserContext user, string key, CancellationToken ct)
    {
        var entries = await LoadAsync(user, ct).ConfigureAwait(false);
        return entries.TryGetValue(key, out var v) ? v : null;
    }

    public async Task SetAsync(UserContext user, string key, string value, CancellationToken ct)
    {
        // Held from load through save so two concurrent calls cannot both start from the same old
        // entries and have the later save drop the other's key.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var entries = await LoadInternalAsync(user, ct).ConfigureAwait(false);
            entries[key] = value;
            await SaveInternalAsync(user, entries, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<IReadOnlyDictionary<string, string>> LoadAsync(UserContext user, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await LoadInternalAsync(user, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Callers must already hold _gate; the returned dictionary is mutable so SetAsync can edit it
    /// before saving.
    /// </summary>
    private async Task<Dictionary<string, string>> LoadInternalAsync(UserContext user, CancellationToken ct)
    {
        var path = PathFor(user);
        if (!File.Exists(path))
        {
            return [];
        }

        try
        {
            var cipher = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);

            // Empty file = clean state. Don't try to unprotect zero bytes.
            if (cipher.Length == 0)
            {
                return [];
            }

            // Null entropy and CurrentUser scope must match the Protect call in SaveInternalAsync;
            // changing either makes existing files fail here and be read as empty.
            var plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(plain);
            // A JSON null yields a default SecretsFile; malformed JSON is not caught here and
            // reaches the caller as a JsonException.
            var file = JsonSerializer.Deserialize<SecretsFile>(json) ?? new SecretsFile();
            _decryptFailureLogged = false;
            // Entries has no initializer, so JSON without that property leaves it null and an
            // empty dictionary is returned.
            return file.Entries ?? new Dictionary<string, string>();
        }
        catch (CryptographicException ex)
        {
            // The file cannot be decrypted with the current account's DPAPI key;
            // treat it as empty. The next write replaces it.
            if (!_decryptFailureLogged)
            {
                _decryptFailureLogged = true;
                _logger.LogError(ex,
                    "Failed to decrypt the secrets file at {Path}; reading it as empty. It was written under a different " +
                    "Windows DPAPI master key (another user account, a restored profile, or a copied folder), so " +
                    "everything it held — the refresh token, the cached account id and the provider API keys — is " +
                    "unrecoverable, and the next write will replace the file with only the key it is writing. Re-provision " +
                    "the provider keys and sign in again.",
                    path);
            }

            return [];
        }
    }

    private async Task SaveInternalAsync(UserContext user, IReadOnlyDictionary<string, string> entries, CancellationToken ct)
    {
        // The entries are copied into a new dictionary, and OwnerId comes from the caller's
        // context.
        var file = new SecretsFile
        {
            SchemaVersion = 1,
            OwnerId = user.OwnerId,
            Entries = new Dictionary<string, string>(entries),
        };
        var json = JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = false });
        var plain = Encoding.UTF8.GetBytes(json);
        var cipher = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);

        var path = PathFor(user);
        var tmp = path + ".tmp";
        // Writing a .tmp file first and then moving it over the target keeps the previous file in
        // place until the complete ciphertext exists.
        await File.WriteAllBytesAsync(tmp, cipher, ct).ConfigureAwait(false);
        File.Move(tmp, path, overwrite: true);
    }
}
