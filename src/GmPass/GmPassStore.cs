/*
 * Keeps game-master password accounts, keyed by player uid, in one JSON file with a .bak copy, and
 * holds the RSA key stored in that file. Load reads the main file and falls back to the backup.
 * Failing both, it either starts empty when nothing is on disk or marks the store Unavailable, and
 * only Repair leaves that state. Save writes a temp file and swaps it in, which pushes the
 * previous main file to the backup. Adopt is the single place where a parsed file becomes current
 * and its key is loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace belvarex.GmPass;

public sealed class GmPassStore
{
    private const string FileName = "gm_pass.json";

    private readonly string _bakPath;

    private readonly string _path;

    private readonly string _tempPath;

    private readonly List<GmPassLogLine> _log = new();

    private GmPassFile _file = new();

    /// <summary>
    /// Starts as Created, and Load and Repair set it; only Unavailable changes behaviour, by making
    /// Save refuse.
    /// </summary>
    public GmPassStoreStatus Status { get; private set; } = GmPassStoreStatus.Created;

    public string PublicKeyBase64 { get; private set; } = "";

    public GmPassStore(string directory)
    {
        _path = Path.Combine(directory, FileName);
        _tempPath = _path + ".tmp";
        _bakPath = _path + ".bak";
    }

    public bool Unavailable => Status == GmPassStoreStatus.Unavailable;

    public IReadOnlyDictionary<string, GmPassAccount> Accounts => _file.Accounts;

    public IReadOnlyList<GmPassLogLine> LoadLog => _log;

    /// <summary>
    /// Set only by Adopt, so it is null until Load or Repair has run.
    /// </summary>
    public System.Security.Cryptography.RSA PrivateKey => _privateKey!;

    private System.Security.Cryptography.RSA? _privateKey;

    public string MainPath => _path;

    public string BackupPath => _bakPath;

    public GmPassAccount? Find(string playerUid)
    {
        return _file.Accounts.TryGetValue(playerUid, out GmPassAccount? account) ? account : null;
    }

    /// <summary>
    /// An existing account gets its name refreshed to the one passed in; nothing is written to disk
    /// here, so callers must Save afterwards.
    /// </summary>
    public GmPassAccount GetOrCreate(string playerUid, string playerName)
    {
        if (!_file.Accounts.TryGetValue(playerUid, out GmPassAccount? account))
        {
            account = new GmPassAccount
            {
                PlayerUid = playerUid,
                PlayerName = playerName
            };
            _file.Accounts[playerUid] = account;
        }

        account.PlayerName = playerName;
        return account;
    }

    public bool Remove(string playerUid)
    {
        if (!_file.Accounts.Remove(playerUid))
        {
            return false;
        }

        Save();
        return true;
    }

    public void Load()
    {
        _log.Clear();

        // TryRead returns null both for a missing file and for one that threw on read, so a first
        // start below is decided by whether the files exist.
        string? main = TryRead(_path);
        if (main != null)
        {
            GmPassFile? file = TryParse(main);
            if (file != null)
            {
                Adopt(file);
                Status = GmPassStoreStatus.Loaded;
                return;
            }

            Say("Error", $"{_path} is unreadable. Trying the backup.");
        }

        string? backup = TryRead(_bakPath);
        if (backup != null)
        {
            GmPassFile? file = TryParse(backup);
            if (file != null)
            {
                Adopt(file);
                Status = GmPassStoreStatus.RecoveredFromBackup;
                Say("Warning", $"Restored the gate store from {_bakPath}.");
                // Writes the recovered data back to the main path so the next Load reads it
                // directly.
                Save();
                return;
            }

            Say("Error", $"{_bakPath} is unreadable too.");
        }

        if (!File.Exists(_path) && !File.Exists(_bakPath))
        {
            // First ever start: nothing to damage.
            Status = GmPassStoreStatus.Created;
            Adopt(new GmPassFile());
            return;
        }

        // Reached only when at least one file exists but neither was read and parsed; Adopt isn't called, so no
        // new key is generated and Save stays blocked.
        Status = GmPassStoreStatus.Unavailable;
        _file = new GmPassFile();
        Say("Fatal",
            $"Both {_path} and {_bakPath} are unreadable. Every GM is locked out until the " +
            "server console runs /gmpass repair. Nothing will be written over them.");
    }

    /// <summary>Restores the store from the backup, or starts an empty one.</summary>
    public bool Repair()
    {
        string? backup = TryRead(_bakPath);
        GmPassFile? file = backup is null ? null : TryParse(backup);

        if (file != null)
        {
            Adopt(file);
            Status = GmPassStoreStatus.RecoveredFromBackup;
            Say("Warning", $"Repair restored the store from {_bakPath}.");
        }
        else
        {
            Adopt(new GmPassFile());
            Status = GmPassStoreStatus.Created;
            Say("Warning", "Repair found no readable backup. The store is empty and every GM enrols again.");
        }

        // When repairing from Unavailable, any Save that Adopt makes is refused because Status was
        // still Unavailable then; this Save is what writes the result.
        return Save();
    }

    public bool Save()
    {
        if (Unavailable)
        {
            return false;
        }

        try
        {
            File.WriteAllText(_tempPath, JsonConvert.SerializeObject(_file, Formatting.Indented));
            if (File.Exists(_path))
            {
                // File.Replace moves the current main file to the .bak path and puts the temp file
                // in its place; with no main file yet, a plain move is used and no backup is made.
                File.Replace(_tempPath, _path, _bakPath);
            }
            else
            {
                File.Move(_tempPath, _path);
            }

            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Say("Error", $"Could not write {_path}: {e.Message}");
            return false;
        }
    }

    private void Adopt(GmPassFile file)
    {
        _file = file;
        _file.Accounts ??= new Dictionary<string, GmPassAccount>();

        // A file with no key is a fresh store: generate one and persist it.
        if (string.IsNullOrEmpty(_file.PrivateKey))
        {
            (string privateKey, string publicKey) = GmPassCrypto.NewKeyPair();
            _file.PrivateKey = privateKey;
            _privateKey = GmPassCrypto.LoadPrivateKey(privateKey);
            PublicKeyBase64 = publicKey;
            Save();
            return;
        }

        _privateKey = GmPassCrypto.LoadPrivateKey(_file.PrivateKey);
        // The public key is derived from the stored private key, not stored itself.
        PublicKeyBase64 = Convert.ToBase64String(_privateKey.ExportSubjectPublicKeyInfo());
    }

    private void Say(string severity, string message)
    {
        _log.Add(new GmPassLogLine(severity, message));
    }

    private static string? TryRead(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static GmPassFile? TryParse(string json)
    {
        try
        {
            // A file holding only JSON null deserializes to null and is treated like a parse
            // failure.
            return JsonConvert.DeserializeObject<GmPassFile>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
