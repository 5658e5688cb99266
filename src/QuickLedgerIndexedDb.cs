/*
 * Holds customers, inventory items, invoices and receipts in in-memory dictionaries with secondary
 * indexes (SKU, per-customer id sets, open invoices, and token prefix and trigram sets), and
 * persists them as one encoded snapshot plus an append-only log of encoded frames. The constructor
 * derives the key and IV, then LoadDatabase rebuilds every index from the snapshot and replays the
 * log frames in order, cutting off a torn tail; a store with neither is seeded and compacted. Each
 * public mutation first changes memory through an Index or Remove helper and then appends a frame
 * through AppendWalFrame, so replaying the frames in order reproduces the same state. Business
 * operations such as saving invoices, recording receipts and deleting them also adjust stock and
 * invoice balances, and each of those changes is logged as its own frame. Once 400 frames build
 * up, CompactSnapshot writes the whole state to a new snapshot and deletes the log.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace QuickLedger;

/// <summary>
/// Indexed Embedded Database engine (QLDB v2) with Write-Ahead Log (WAL),
/// AES-256 encryption, deflate-compressed block encoding, O(1) hash-table indexed lookups,
/// inverted full-text token search indexes, and crash-tolerant WAL replay with snapshot compaction.
/// </summary>
public sealed class QuickLedgerIndexedDb
{
    // ---------------------------------------------------------
    // O(1) MEMORY CACHES & INVERTED INDEXES
    // ---------------------------------------------------------
    private readonly Dictionary<string, Customer> _customersById = new(StringComparer.Ordinal);
    /// <summary>
    /// Primary stores keyed by record Id with case-sensitive comparison. Together with
    /// _customersById they are what CompactSnapshot writes, and the indexes below are derived from
    /// them.
    /// </summary>
    private readonly Dictionary<string, InventoryItem> _itemsById = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Invoice> _invoicesById = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Receipt> _receiptsById = new(StringComparer.Ordinal);

    /// <summary>
    /// Case-insensitive, so "abc-1" and "ABC-1" are one key; it holds a single item id per SKU, and
    /// the item indexed last for a SKU owns the entry.
    /// </summary>
    private readonly Dictionary<string, string> _itemIdBySku = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys are Invoice.CustomerId values; an invoice with a blank CustomerId is in no bucket and
    /// so is missing from the per-customer queries.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _invoiceIdsByCustomer = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids of invoices whose BalanceDue was above zero and whose status was neither Void nor Draft
    /// when IndexInvoice last saw them.
    /// </summary>
    private readonly HashSet<string> _openInvoiceIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys are Receipt.CustomerId values; receipts with a blank CustomerId are only reachable
    /// through _receiptsById.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _receiptIdsByCustomer = new(StringComparer.Ordinal);

    // Inverted tokenized full-text index: Token -> Set of Document IDs
    private readonly Dictionary<string, HashSet<string>> _itemTokenIndex = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Built from Code, Name, ContactPerson, Phone and Email by IndexCustomer; values are customer
    /// ids compared case-sensitively.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _customerTokenIndex = new(StringComparer.OrdinalIgnoreCase);

    // ---------------------------------------------------------
    // WRITE-AHEAD LOG (WAL) & COMPACTION
    // ---------------------------------------------------------
    private readonly string _dataDirectory;
    /// <summary>
    /// Both paths are fixed names inside the data directory, so one directory holds exactly one
    /// database.
    /// </summary>
    private readonly string _snapshotPath;
    private readonly string _walPath;
    /// <summary>
    /// Key and IV are derived once in the constructor and used by both EncodeBlock and DecodeBlock,
    /// so files written under one passphrase only decode under the same passphrase.
    /// </summary>
    private readonly byte[] _aesKey;
    private readonly byte[] _aesIv;
    /// <summary>
    /// Counts frames in the current log file, both those replayed at load and those appended since;
    /// CompactSnapshot resets it when it deletes the log.
    /// </summary>
    private int _walMutationCount;

    /// <summary>
    /// The threshold is checked after each append and once after replay, so a log that already
    /// holds 400 frames at start-up is compacted during load.
    /// </summary>
    private const int AutoCompactWalThreshold = 400; // Compact WAL after 400 incremental writes

    /// <summary>
    /// Leading bytes of the snapshot file. LoadDatabase ignores a snapshot without them, and
    /// RestoreDatabaseFrom refuses a backup without them.
    /// </summary>
    private static readonly byte[] MagicHeader = Encoding.ASCII.GetBytes("QLDBv2");
    /// <summary>
    /// Every log frame starts with these bytes; replay stops at the first frame that doesn't.
    /// </summary>
    private static readonly byte[] WalMagic = Encoding.ASCII.GetBytes("QLWL");
    /// <summary>
    /// PBKDF2 salt; changing it changes the derived key and IV, so every existing snapshot and log
    /// would no longer decode.
    /// </summary>
    private static readonly byte[] InternalSalt = Encoding.ASCII.GetBytes("SALT-PLACEHOLDER");

    /// <summary>
    /// Stored as the single byte after the frame magic. The values are persisted, so renumbering
    /// them would make existing logs replay as the wrong record types. A byte matching no member is
    /// decoded but applied as nothing.
    /// </summary>
    private enum WalRecordType : byte
    {
        Settings = 1,
        CustomerUpsert = 2,
        InventoryUpsert = 3,
        InvoiceUpsert = 4,
        ReceiptUpsert = 5,
        CustomerDelete = 6,
        InventoryDelete = 7,
        InvoiceDelete = 8,
        ReceiptDelete = 9
    }

    /// <summary>Gets the main snapshot file absolute path.</summary>
    public string SnapshotFilePath => _snapshotPath;

    /// <summary>Gets the Write-Ahead log file absolute path.</summary>
    public string WalFilePath => _walPath;

    /// <summary>Gets the total number of customers in cache.</summary>
    public int CustomerCount => _customersById.Count;

    /// <summary>Gets the total number of inventory items in cache.</summary>
    public int InventoryCount => _itemsById.Count;

    /// <summary>Gets the total number of invoices in cache.</summary>
    public int InvoiceCount => _invoicesById.Count;

    /// <summary>Gets the number of open unpaid invoices in cache.</summary>
    public int OpenInvoiceCount => _openInvoiceIds.Count;

    /// <summary>Gets the total number of receipts in cache.</summary>
    public int ReceiptCount => _receiptsById.Count;

    /// <summary>Gets the current pending WAL incremental mutations count.</summary>
    public int PendingWalFrames => _walMutationCount;

    /// <summary>Gets the active application settings configuration.</summary>
    public AppSettings Settings { get; private set; } = new();

    /// <summary>
    /// Initializes the indexed database, derives AES-256 key, loads snapshot and replays WAL incrementally.
    /// </summary>
    public QuickLedgerIndexedDb(string dataDirectory, string passphrase = "REPLACE-WITH-DEFAULT-PASSPHRASE")
    {
        _dataDirectory = dataDirectory;
        // CreateDirectory does nothing when the directory exists; it runs first so the file opens
        // below never fail on a missing folder.
        Directory.CreateDirectory(_dataDirectory);

        _snapshotPath = Path.Combine(_dataDirectory, "quickledger_data.qldb");
        _walPath = Path.Combine(_dataDirectory, "quickledger_data.qlwal");

        // Derive 32-byte AES-256 key and 16-byte IV from passphrase
        using var deriveBytes = new Rfc2898DeriveBytes(passphrase, InternalSalt, 10000, HashAlgorithmName.SHA256);
        // Key and IV are consecutive output of the same PBKDF2-SHA256 stream (10000 iterations).
        // Swapping these two calls would change both values and make existing files unreadable.
        _aesKey = deriveBytes.GetBytes(32);
        _aesIv = deriveBytes.GetBytes(16);

        // Runs last because it needs the paths and the derived key and IV set above.
        LoadDatabase();
    }

    // ---------------------------------------------------------
    // AES-256 & DEFLATE BLOCK ENCRYPTION PIPELINE
    // ---------------------------------------------------------
    private byte[] EncodeBlock(byte[] rawPayload)
    {
        // Compression runs before encryption because ciphertext doesn't compress. The deflate
        // stream must be disposed before ToArray so its final block is flushed, and leaveOpen
        // keeps compressedStream usable after that.
        using var compressedStream = new MemoryStream();
        using (var deflateStream = new DeflateStream(compressedStream, CompressionLevel.Fastest, leaveOpen: true))
        {
            deflateStream.Write(rawPayload, 0, rawPayload.Length);
        }
        byte[] compressedBytes = compressedStream.ToArray();

        // CBC with PKCS7 padding always adds 1 to 16 bytes up to a multiple of 16. For example, 37
        // compressed bytes encrypt to 48, and 32 bytes also encrypt to 48 because a full padding
        // block is added.
        using var aes = Aes.Create();
        aes.Key = _aesKey;
        aes.IV = _aesIv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var encryptedStream = new MemoryStream();
        using (var cryptoStream = new CryptoStream(encryptedStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
        {
            cryptoStream.Write(compressedBytes, 0, compressedBytes.Length);
            // FlushFinalBlock writes the padded last block; ToArray taken before it would lack
            // that block and fail to decrypt.
            cryptoStream.FlushFinalBlock();
            return encryptedStream.ToArray();
        }
    }

    /// <summary>
    /// Reverses EncodeBlock in the opposite order: it decrypts with the same key and IV, then
    /// inflates. A padding mismatch from a wrong key or damaged bytes throws here; log replay
    /// catches that and stops, while snapshot loading lets it propagate.
    /// </summary>
    private byte[] DecodeBlock(byte[] encodedPayload)
    {
        using var aes = Aes.Create();
        aes.Key = _aesKey;
        aes.IV = _aesIv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        byte[] decryptedBytes;
        using (var encryptedStream = new MemoryStream(encodedPayload))
        using (var cryptoStream = new CryptoStream(encryptedStream, aes.CreateDecryptor(), CryptoStreamMode.Read))
        using (var decryptedStream = new MemoryStream())
        {
            // Reading the CryptoStream to its end is what strips the PKCS7 padding, so
            // decryptedBytes holds exactly the compressed bytes.
            cryptoStream.CopyTo(decryptedStream);
            decryptedBytes = decryptedStream.ToArray();
        }

        using var compressedStream = new MemoryStream(decryptedBytes);
        using var deflateStream = new DeflateStream(compressedStream, CompressionMode.Decompress);
        using var rawStream = new MemoryStream();
        // The whole raw payload is inflated into memory; callers then wrap it in a BinaryReader
        // and read records from it in order.
        deflateStream.CopyTo(rawStream);
        return rawStream.ToArray();
    }

    // ---------------------------------------------------------
    // REPLAY & BOOTSTRAP LOGIC
    // ---------------------------------------------------------
    private void LoadDatabase()
    {
        // Everything is cleared first because RestoreDatabaseFrom calls this on a live instance;
        // without the clear, records missing from the restored file would stay in memory.
        _customersById.Clear();
        _itemsById.Clear();
        _invoicesById.Clear();
        _receiptsById.Clear();
        _itemIdBySku.Clear();
        _invoiceIdsByCustomer.Clear();
        _openInvoiceIds.Clear();
        _receiptIdsByCustomer.Clear();
        _itemTokenIndex.Clear();
        _customerTokenIndex.Clear();
        _walMutationCount = 0;

        // Stays true only if no valid snapshot was read and not a single log frame was applied;
        // only then is sample data seeded.
        bool isFreshDatabase = true;

        // 1. Load base snapshot if exists
        if (File.Exists(_snapshotPath))
        {
            using var fs = new FileStream(_snapshotPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var br = new BinaryReader(fs, Encoding.UTF8);

            // A short or mismatched header makes the snapshot count as absent, not as an error, so
            // loading goes on with only the log.
            byte[] magic = br.ReadBytes(MagicHeader.Length);
            if (magic.Length == MagicHeader.Length && magic.SequenceEqual(MagicHeader))
            {
                // Snapshot layout: magic bytes, an int32 length, then the encoded block. Inside
                // the block come the settings and then four count-prefixed lists in the fixed
                // order customers, items, invoices, receipts, which must match the order
                // CompactSnapshot writes.
                int blockLength = br.ReadInt32();
                byte[] encodedBlock = br.ReadBytes(blockLength);

                using var compressedMs = new MemoryStream(DecodeBlock(encodedBlock));
                using var cbr = new BinaryReader(compressedMs, Encoding.UTF8);

                Settings = AppSettings.ReadFrom(cbr);

                int custCount = cbr.ReadInt32();
                // Each record is passed through its Index helper as it is read, so the secondary
                // indexes are rebuilt alongside the primary maps.
                for (int i = 0; i < custCount; i++) IndexCustomer(Customer.ReadFrom(cbr));

                int itemCount = cbr.ReadInt32();
                for (int i = 0; i < itemCount; i++) IndexInventoryItem(InventoryItem.ReadFrom(cbr));

                int invCount = cbr.ReadInt32();
                for (int i = 0; i < invCount; i++) IndexInvoice(Invoice.ReadFrom(cbr));

                int rctCount = cbr.ReadInt32();
                for (int i = 0; i < rctCount; i++) IndexReceipt(Receipt.ReadFrom(cbr));

                isFreshDatabase = false;
            }
        }

        // 2. Replay Write-Ahead Log (WAL) incrementally
        if (File.Exists(_walPath))
        {
            // Opened read-write because a damaged tail is truncated after replay.
            using var fs = new FileStream(_walPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            using var br = new BinaryReader(fs, Encoding.UTF8);
            // Byte offset just past the last frame applied in full; everything beyond it counts as
            // torn.
            long replayedLength = 0;

            // 9 bytes is the frame header (4 magic, 1 type, 4 length); fewer remaining bytes can't
            // start a frame.
            while (fs.Position + 9 <= fs.Length) // min WAL record size
            {
                try
                {
                    byte[] magic = br.ReadBytes(WalMagic.Length);
                    if (magic.Length < WalMagic.Length || !magic.SequenceEqual(WalMagic)) break;

                    WalRecordType type = (WalRecordType)br.ReadByte();
                    // A little-endian int32 giving the encoded block's length, as AppendWalFrame
                    // wrote it.
                    int blockLength = br.ReadInt32();

                    // Stops on a frame cut off mid-write. For example, if 20 bytes remain after
                    // the header but the length says 48, replay ends here and the tail is
                    // truncated.
                    if (blockLength <= 0 || fs.Position + blockLength > fs.Length) break;

                    byte[] encodedBlock = br.ReadBytes(blockLength);
                    using var recordMs = new MemoryStream(DecodeBlock(encodedBlock));
                    using var rbr = new BinaryReader(recordMs, Encoding.UTF8);

                    // Frames are applied in file order, so a later upsert or delete of the same id
                    // overrides earlier ones.
                    switch (type)
                    {
                        case WalRecordType.Settings:
                            // Settings frames carry the whole settings object, which replaces the
                            // current one.
                            Settings = AppSettings.ReadFrom(rbr);
                            break;
                        case WalRecordType.CustomerUpsert:
                            IndexCustomer(Customer.ReadFrom(rbr));
                            break;
                        case WalRecordType.InventoryUpsert:
                            IndexInventoryItem(InventoryItem.ReadFrom(rbr));
                            break;
                        case WalRecordType.InvoiceUpsert:
                            IndexInvoice(Invoice.ReadFrom(rbr));
                            break;
                        case WalRecordType.ReceiptUpsert:
                            IndexReceipt(Receipt.ReadFrom(rbr));
                            break;
                        case WalRecordType.CustomerDelete:
                            // Delete frames carry only the id as a length-prefixed string; the
                            // Remove helpers ignore ids that are already gone.
                            RemoveCustomerFromIndex(rbr.ReadString());
                            break;
                        case WalRecordType.InventoryDelete:
                            RemoveInventoryItemFromIndex(rbr.ReadString());
                            break;
                        case WalRecordType.InvoiceDelete:
                            RemoveInvoiceFromIndex(rbr.ReadString());
                            break;
                        case WalRecordType.ReceiptDelete:
                            RemoveReceiptFromIndex(rbr.ReadString());
                            break;
                    }

                    // Counted even when the type byte matched no case, so such frames still count
                    // toward the compaction threshold.
                    _walMutationCount++;
                    isFreshDatabase = false;
                    // Advanced only after the frame has been applied, so a frame that throws
                    // during decode or read lies past replayedLength and is cut off.
                    replayedLength = fs.Position;
                }
                catch
                {
                    // Crash recovery: stop replaying at corrupted WAL record boundary
                    break;
                }
            }

            // The torn tail is cut off, so frames appended from now on follow the last whole record.
            if (replayedLength < fs.Length) fs.SetLength(replayedLength);
        }

        // 3. Seed initial sample dataset if completely fresh
        if (isFreshDatabase)
        {
            // The seed is only indexed in memory; the compaction right after writes it to a
            // snapshot so the next start loads it instead of seeding again.
            SeedInitialSampleData();
            CompactSnapshot();
        }
        else
        {
            // 4. Auto-compact WAL back into QLDBv2 snapshot if WAL exceeds threshold
            if (_walMutationCount >= AutoCompactWalThreshold)
            {
                // Folds the replayed log into a new snapshot and deletes the log, resetting the
                // count to zero.
                CompactSnapshot();
            }
        }
    }

    /// <summary>
    /// Callers have already changed memory before calling this, so a compaction triggered here
    /// writes a snapshot that already includes this frame's change. The file is opened in append
    /// mode and closed on every call.
    /// </summary>
    private void AppendWalFrame(WalRecordType type, Action<BinaryWriter> serializer)
    {
        byte[] rawPayload;
        using (var payloadMs = new MemoryStream())
        using (var payloadBw = new BinaryWriter(payloadMs, Encoding.UTF8))
        {
            // The callback runs now, so the frame records the object's state at this moment, not
            // at replay time.
            serializer(payloadBw);
            payloadBw.Flush();
            rawPayload = payloadMs.ToArray();
        }

        byte[] encodedPayload = EncodeBlock(rawPayload);

        using (var fs = new FileStream(_walPath, FileMode.Append, FileAccess.Write, FileShare.Read))
        using (var bw = new BinaryWriter(fs, Encoding.UTF8))
        {
            bw.Write(WalMagic);
            bw.Write((byte)type);
            // The length is that of the encoded block, which is what replay compares against the
            // bytes left in the file.
            bw.Write(encodedPayload.Length);
            bw.Write(encodedPayload);
            bw.Flush();
        }

        _walMutationCount++;

        // Hitting the threshold compacts at once, so the log never holds more than 400 frames
        // after a mutation returns.
        if (_walMutationCount >= AutoCompactWalThreshold)
        {
            CompactSnapshot();
        }
    }

    /// <summary>
    /// Compacts the entire active indexed dataset into a fresh QLDBv2 encrypted snapshot file
    /// and clears the Write-Ahead log to optimize storage and replay speeds.
    /// </summary>
    public void CompactSnapshot()
    {
        // The payload is built in the same order LoadDatabase reads it: settings, then customers,
        // items, invoices and receipts, each list preceded by its count.
        byte[] rawPayload;
        using (var payloadMs = new MemoryStream())
        using (var payloadBw = new BinaryWriter(payloadMs, Encoding.UTF8))
        {
            Settings.WriteTo(payloadBw);

            // The count is written before the records so the reader knows how many records to
            // read.
            payloadBw.Write(_customersById.Count);
            foreach (var c in _customersById.Values) c.WriteTo(payloadBw);

            payloadBw.Write(_itemsById.Count);
            foreach (var i in _itemsById.Values) i.WriteTo(payloadBw);

            payloadBw.Write(_invoicesById.Count);
            foreach (var inv in _invoicesById.Values) inv.WriteTo(payloadBw);

            payloadBw.Write(_receiptsById.Count);
            foreach (var r in _receiptsById.Values) r.WriteTo(payloadBw);

            payloadBw.Flush();
            rawPayload = payloadMs.ToArray();
        }

        byte[] encodedPayload = EncodeBlock(rawPayload);

        // The new snapshot is written to a side file first, so a failure while writing leaves the
        // current snapshot untouched.
        string tempPath = _snapshotPath + ".tmp";
        // FileMode.Create truncates any .tmp left behind by an earlier attempt.
        using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var bw = new BinaryWriter(fs, Encoding.UTF8))
        {
            bw.Write(MagicHeader);
            bw.Write(encodedPayload.Length);
            bw.Write(encodedPayload);
            bw.Flush();
        }

        // The old snapshot is swapped for the new one in one step, so no moment is left without one.
        if (File.Exists(_snapshotPath)) File.Replace(tempPath, _snapshotPath, null);
        else File.Move(tempPath, _snapshotPath);

        // The log is deleted only once the new snapshot is in place. If the process stops between
        // the two steps, replaying the old frames over the new snapshot ends at the same state,
        // because each frame carries a whole record, a whole settings object or a delete.
        if (File.Exists(_walPath)) File.Delete(_walPath);
        // The count restarts because the next frame opens a new log file.
        _walMutationCount = 0;
    }

    /// <summary>Backs up the database snapshot.</summary>
    public void BackupDatabaseTo(string destinationFilePath)
    {
        // Compacting first folds the log into the snapshot, so the single copied file holds the
        // complete current state.
        CompactSnapshot();
        File.Copy(_snapshotPath, destinationFilePath, overwrite: true);
    }

    /// <summary>Restores the database snapshot.</summary>
    public void RestoreDatabaseFrom(string backupFilePath)
    {
        if (!File.Exists(backupFilePath))
            throw new FileNotFoundException("Backup file not found.", backupFilePath);

        // A file without the snapshot header would load as a fresh database and be reseeded, so it
        // is refused before the current data is touched.
        using (var backup = File.OpenRead(backupFilePath))
        {
            // Only the header is checked here; the encoded body isn't verified until LoadDatabase
            // decodes it.
            var header = new byte[MagicHeader.Length];
            if (backup.Read(header, 0, header.Length) != header.Length || !header.SequenceEqual(MagicHeader))
                throw new InvalidDataException("The file is not a QuickLedger backup.");
        }

        // The current log is deleted before the copy so LoadDatabase doesn't replay frames from
        // the current data over the restored snapshot.
        if (File.Exists(_walPath)) File.Delete(_walPath);
        File.Copy(backupFilePath, _snapshotPath, overwrite: true);
        // Reloading clears every index and rebuilds them from the restored snapshot.
        LoadDatabase();
    }

    // ---------------------------------------------------------
    // INDEX UPDATORS
    // ---------------------------------------------------------
    private static IEnumerable<string> ExtractSearchTokens(params string?[] fields)
    {
        // A single case-insensitive set collects tokens from every field, so a token shared by two
        // fields is added once.
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in fields)
        {
            if (string.IsNullOrWhiteSpace(field)) continue;
            var lower = field.Trim().ToLowerInvariant();

            // Add word tokens and short prefixes (1 to 12 chars)
            string[] words = lower.Split(new[] { ' ', '-', '_', '/', '.', ',', '(', ')', '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
            // Words come from splitting on spaces and common punctuation, so "COF-COL-KG" yields
            // the words "cof", "col" and "kg".
            foreach (var word in words)
            {
                // Prefixes are capped at 12 characters. For example, "coffee" gives c, co, cof,
                // coff, coffe and coffee, while a longer word gives only its first 12 prefixes;
                // the searches cut their terms to 12 characters to meet this cap.
                int maxLen = Math.Min(word.Length, 12);
                for (int len = 1; len <= maxLen; len++)
                {
                    tokens.Add(word.Substring(0, len));
                }
                // Word wildcard fragments (3-char substrings)
                for (int start = 0; start + 3 <= word.Length; start++)
                {
                    // Adds every 3-character substring, so "coffee" also gives off, ffe and fee. A
                    // word shorter than 3, such as "oz", gets prefixes only.
                    tokens.Add(word.Substring(start, 3));
                }
            }
        }
        return tokens;
    }

    /// <summary>
    /// Inserts a new customer or replaces one with the same Id, then indexes the tokens of its
    /// current field values.
    /// </summary>
    private void IndexCustomer(Customer c)
    {
        // Clearing a replaced id scans every token bucket, so its cost grows with the number of
        // distinct tokens rather than with this customer's tokens.
        if (_customersById.ContainsKey(c.Id))
        {
            // The held object may be the edited one itself, so its old tokens can't be worked out.
            foreach (var bucket in _customerTokenIndex.Values) bucket.Remove(c.Id);
        }

        _customersById[c.Id] = c;

        // Indexes five fields, while the search fallback for unindexed terms only checks Name,
        // Code and Phone.
        var newTokens = ExtractSearchTokens(c.Code, c.Name, c.ContactPerson, c.Phone, c.Email);
        foreach (var t in newTokens)
        {
            if (!_customerTokenIndex.TryGetValue(t, out var bucket))
            {
                bucket = new HashSet<string>(StringComparer.Ordinal);
                _customerTokenIndex[t] = bucket;
            }
            // Buckets are created on first use and never deleted, so the token map keeps keys
            // whose buckets have become empty.
            bucket.Add(c.Id);
        }
    }

    /// <summary>
    /// Same replace-then-index flow as IndexCustomer, with the SKU map kept in step as well.
    /// </summary>
    private void IndexInventoryItem(InventoryItem item)
    {
        if (_itemsById.TryGetValue(item.Id, out var existing))
        {
            // The SKU entry read from the held record is dropped before the new one is added, so a
            // new SKU replaces the old key for this item.
            if (!string.IsNullOrWhiteSpace(existing.Sku)) _itemIdBySku.Remove(existing.Sku);
            foreach (var bucket in _itemTokenIndex.Values) bucket.Remove(item.Id);
        }

        _itemsById[item.Id] = item;
        // Items with a blank SKU are not in the SKU map, so GetInventoryItemBySku can't find them.
        if (!string.IsNullOrWhiteSpace(item.Sku)) _itemIdBySku[item.Sku] = item.Id;

        // Description is tokenized here, but the search fallback for unindexed terms doesn't check
        // it.
        var newTokens = ExtractSearchTokens(item.Sku, item.Name, item.Category, item.Description);
        foreach (var t in newTokens)
        {
            if (!_itemTokenIndex.TryGetValue(t, out var bucket))
            {
                bucket = new HashSet<string>(StringComparer.Ordinal);
                _itemTokenIndex[t] = bucket;
            }
            bucket.Add(item.Id);
        }
    }

    private void IndexInvoice(Invoice inv)
    {
        // The held invoice may be the edited one itself, so its old customer can't be read; the id
        // leaves every customer's bucket before it joins its own.
        if (_invoicesById.ContainsKey(inv.Id))
            foreach (var held in _invoiceIdsByCustomer.Values) held.Remove(inv.Id);
        _invoicesById[inv.Id] = inv;

        // A blank CustomerId leaves the invoice out of every customer bucket, though it can still
        // be open.
        if (!string.IsNullOrWhiteSpace(inv.CustomerId))
        {
            if (!_invoiceIdsByCustomer.TryGetValue(inv.CustomerId, out var bucket))
            {
                bucket = new HashSet<string>(StringComparer.Ordinal);
                _invoiceIdsByCustomer[inv.CustomerId] = bucket;
            }
            bucket.Add(inv.Id);
        }

        // Examples: Open with BalanceDue 120 joins the set; a status other than Void or Draft with
        // BalanceDue 0 leaves it; Draft with BalanceDue 500 stays out because drafts are never
        // open.
        if (inv.BalanceDue > 0 && inv.Status != InvoiceStatus.Void && inv.Status != InvoiceStatus.Draft)
            _openInvoiceIds.Add(inv.Id);
        else
            _openInvoiceIds.Remove(inv.Id);
    }

    /// <summary>
    /// Same shape as IndexInvoice without an open-set; any previous customer bucket entry is
    /// cleared first so a changed CustomerId can't leave the id in two buckets.
    /// </summary>
    private void IndexReceipt(Receipt rec)
    {
        if (_receiptsById.ContainsKey(rec.Id))
            foreach (var held in _receiptIdsByCustomer.Values) held.Remove(rec.Id);
        _receiptsById[rec.Id] = rec;
        if (!string.IsNullOrWhiteSpace(rec.CustomerId))
        {
            if (!_receiptIdsByCustomer.TryGetValue(rec.CustomerId, out var bucket))
            {
                bucket = new HashSet<string>(StringComparer.Ordinal);
                _receiptIdsByCustomer[rec.CustomerId] = bucket;
            }
            bucket.Add(rec.Id);
        }
    }

    /// <summary>
    /// The whole settings object is logged, so replay restores every field, including the invoice
    /// and receipt sequence counters.
    /// </summary>
    public void SaveSettings(AppSettings updated)
    {
        Settings = updated;
        AppendWalFrame(WalRecordType.Settings, w => Settings.WriteTo(w));
    }

    /// <summary>
    /// Memory is updated before the frame is written, so a compaction triggered by the append
    /// already includes this customer.
    /// </summary>
    public void UpsertCustomer(Customer customer)
    {
        IndexCustomer(customer);
        AppendWalFrame(WalRecordType.CustomerUpsert, w => customer.WriteTo(w));
    }

    public void UpsertInventoryItem(InventoryItem item)
    {
        // The timestamp is set before indexing and logging so the frame carries it; replay keeps
        // the stored value instead of restamping.
        item.UpdatedUtc = DateTime.UtcNow;
        IndexInventoryItem(item);
        AppendWalFrame(WalRecordType.InventoryUpsert, w => item.WriteTo(w));
    }

    /// <summary>
    /// Unlike IndexCustomer, this removes the id only from the buckets of tokens computed from the
    /// held record's current fields, then drops the record.
    /// </summary>
    private void RemoveCustomerFromIndex(string customerId)
    {
        // Blank or unknown ids do nothing, which lets replayed delete frames for records already
        // gone pass without error.
        if (string.IsNullOrWhiteSpace(customerId)) return;
        if (_customersById.TryGetValue(customerId, out var existing))
        {
            var oldTokens = ExtractSearchTokens(existing.Code, existing.Name, existing.ContactPerson, existing.Phone, existing.Email);
            foreach (var t in oldTokens) if (_customerTokenIndex.TryGetValue(t, out var bucket)) bucket.Remove(customerId);
            _customersById.Remove(customerId);
        }
    }

    /// <summary>
    /// Drops the SKU entry, the token bucket entries and the record, all derived from the held
    /// item's current values.
    /// </summary>
    private void RemoveInventoryItemFromIndex(string itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId)) return;
        if (_itemsById.TryGetValue(itemId, out var existing))
        {
            if (!string.IsNullOrWhiteSpace(existing.Sku)) _itemIdBySku.Remove(existing.Sku);
            var oldTokens = ExtractSearchTokens(existing.Sku, existing.Name, existing.Category, existing.Description);
            foreach (var t in oldTokens) if (_itemTokenIndex.TryGetValue(t, out var bucket)) bucket.Remove(itemId);
            _itemsById.Remove(itemId);
        }
    }

    /// <summary>
    /// Removes the invoice from its customer's bucket and from the open set before the primary map,
    /// so no index points at a missing invoice.
    /// </summary>
    private void RemoveInvoiceFromIndex(string invoiceId)
    {
        if (string.IsNullOrWhiteSpace(invoiceId)) return;
        if (_invoicesById.TryGetValue(invoiceId, out var existing))
        {
            if (!string.IsNullOrWhiteSpace(existing.CustomerId) && _invoiceIdsByCustomer.TryGetValue(existing.CustomerId, out var custBucket))
                custBucket.Remove(invoiceId);
            _openInvoiceIds.Remove(invoiceId);
            _invoicesById.Remove(invoiceId);
        }
    }

    /// <summary>
    /// Receipts hold no stock or token entries, so only the customer bucket and the primary map are
    /// touched.
    /// </summary>
    private void RemoveReceiptFromIndex(string receiptId)
    {
        if (string.IsNullOrWhiteSpace(receiptId)) return;
        if (_receiptsById.TryGetValue(receiptId, out var existing))
        {
            if (!string.IsNullOrWhiteSpace(existing.CustomerId) && _receiptIdsByCustomer.TryGetValue(existing.CustomerId, out var custBucket))
                custBucket.Remove(receiptId);
            _receiptsById.Remove(receiptId);
        }
    }

    /// <summary>
    /// Only the customer record is removed; invoices and receipts that reference it stay, along
    /// with their per-customer buckets.
    /// </summary>
    public bool DeleteCustomer(string customerId, out string? errorMessage)
    {
        errorMessage = null;
        if (string.IsNullOrWhiteSpace(customerId) || !_customersById.ContainsKey(customerId))
        {
            errorMessage = "Customer not found.";
            return false;
        }

        // Memory changes before the log write, following the pattern every mutation here uses.
        RemoveCustomerFromIndex(customerId);
        AppendWalFrame(WalRecordType.CustomerDelete, w => w.Write(customerId));
        return true;
    }

    /// <summary>
    /// Invoices and receipt lines that point at the item are left unchanged; stock code later finds
    /// no item for those lines and skips them.
    /// </summary>
    public bool DeleteInventoryItem(string itemId, out string? errorMessage)
    {
        errorMessage = null;
        if (string.IsNullOrWhiteSpace(itemId) || !_itemsById.ContainsKey(itemId))
        {
            errorMessage = "Inventory item not found.";
            return false;
        }

        RemoveInventoryItemFromIndex(itemId);
        AppendWalFrame(WalRecordType.InventoryDelete, w => w.Write(itemId));
        return true;
    }

    /// <summary>
    /// Stock is returned first, and each item change goes through UpsertInventoryItem as its own
    /// frame, so replay adds the stock back before it reaches the invoice delete frame.
    /// </summary>
    public bool DeleteInvoice(string invoiceId, out string? errorMessage)
    {
        errorMessage = null;
        if (string.IsNullOrWhiteSpace(invoiceId) || !_invoicesById.TryGetValue(invoiceId, out var invoice))
        {
            errorMessage = "Invoice not found.";
            return false;
        }

        // Only invoices whose quantities were subtracted give stock back, which keeps the stock
        // from being counted twice.
        if (invoice.InventoryDeducted && invoice.Lines != null)
        {
            foreach (var line in invoice.Lines)
            {
                var item = GetInventoryItemById(line.ItemId);
                if (item != null)
                {
                    // Uses the quantity in the item's base unit. For example, 25 kg back onto
                    // 120.5 kg gives 145.5 kg.
                    item.StockOnHand += line.BaseUomQuantity;
                    UpsertInventoryItem(item);
                }
            }
        }

        RemoveInvoiceFromIndex(invoiceId);
        AppendWalFrame(WalRecordType.InvoiceDelete, w => w.Write(invoiceId));
        return true;
    }

    /// <summary>
    /// Reverses the receipt's effect before removing it: a payment receipt lowers AmountPaid on
    /// each invoice it was applied to, and a cash sale returns its stock.
    /// </summary>
    public bool DeleteReceipt(string receiptId, out string? errorMessage)
    {
        errorMessage = null;
        if (string.IsNullOrWhiteSpace(receiptId) || !_receiptsById.TryGetValue(receiptId, out var receipt))
        {
            errorMessage = "Receipt not found.";
            return false;
        }

        if (receipt.Type == ReceiptType.InvoicePayment && receipt.Allocations != null)
        {
            foreach (var alloc in receipt.Allocations)
            {
                var inv = GetInvoiceById(alloc.InvoiceId);
                if (inv != null)
                {
                    // Clamped at zero. For example, AmountPaid 300 minus 300 applied gives 0, and
                    // a larger applied amount still gives 0.
                    inv.AmountPaid = Math.Max(0m, inv.AmountPaid - alloc.AppliedAmount);
                    var cust = GetCustomerById(inv.CustomerId);
                    // Totals are recalculated with the customer's tax exemption, as SaveInvoice
                    // does, before re-indexing, so the open set is decided from the values
                    // RecalculateTotals leaves behind.
                    inv.RecalculateTotals(Settings, cust != null && cust.TaxExempt);
                    IndexInvoice(inv);
                    // Each invoice touched gets its own frame before the receipt delete frame,
                    // keeping replay order equal to the order of the in-memory changes.
                    AppendWalFrame(WalRecordType.InvoiceUpsert, w => inv.WriteTo(w));
                }
            }
        }
        else if (receipt.Type == ReceiptType.DirectCashSale && receipt.PosLines != null)
        {
            foreach (var line in receipt.PosLines)
            {
                var item = GetInventoryItemById(line.ItemId);
                if (item != null)
                {
                    // Cash sale lines subtracted stock when recorded, so their base-unit
                    // quantities are added back here.
                    item.StockOnHand += line.BaseUomQuantity;
                    UpsertInventoryItem(item);
                }
            }
        }

        // The receipt leaves the indexes only after every invoice or item it affected has been
        // updated and logged.
        RemoveReceiptFromIndex(receiptId);
        AppendWalFrame(WalRecordType.ReceiptDelete, w => w.Write(receiptId));
        return true;
    }

    // ---------------------------------------------------------
    // QUERY APIs (O(1) & Inverted Token Indices)
    // ---------------------------------------------------------
    public Customer? GetCustomerById(string id) => string.IsNullOrWhiteSpace(id) ? null : _customersById.TryGetValue(id, out var c) ? c : null;
    /// <summary>
    /// Blank ids return null without a lookup; the lookup is case-sensitive.
    /// </summary>
    public InventoryItem? GetInventoryItemById(string id) => string.IsNullOrWhiteSpace(id) ? null : _itemsById.TryGetValue(id, out var i) ? i : null;
    /// <summary>
    /// The SKU is trimmed and looked up case-insensitively, then resolved through the id map, so "
    /// cof-col-kg " finds "COF-COL-KG".
    /// </summary>
    public InventoryItem? GetInventoryItemBySku(string sku) => !string.IsNullOrWhiteSpace(sku) && _itemIdBySku.TryGetValue(sku.Trim(), out var id) ? GetInventoryItemById(id) : null;
    public Invoice? GetInvoiceById(string id) => string.IsNullOrWhiteSpace(id) ? null : _invoicesById.TryGetValue(id, out var inv) ? inv : null;

    /// <summary>
    /// Returns a new list sorted case-insensitively by name on every call; the records in it are
    /// the held instances, not copies.
    /// </summary>
    public List<Customer> GetAllCustomers(bool activeOnly = false)
    {
        var results = _customersById.Values.AsEnumerable();
        if (activeOnly) results = results.Where(c => c.IsActive);
        return results.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Sorted by SKU case-insensitively; the inactive filter applies only when asked.
    /// </summary>
    public List<InventoryItem> GetAllInventoryItems(bool activeOnly = false)
    {
        var results = _itemsById.Values.AsEnumerable();
        if (activeOnly) results = results.Where(i => i.IsActive);
        return results.OrderBy(i => i.Sku, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Terms are ANDed: each term's matching ids are intersected with the ids matched so far, then
    /// the results are ranked and capped at maxResults.
    /// </summary>
    public List<InventoryItem> SearchInventoryIndexed(string? queryText, int maxResults = 50, bool activeOnly = true)
    {
        // An empty query returns the first maxResults items ordered by SKU instead of a search.
        if (string.IsNullOrWhiteSpace(queryText))
        {
            var results = _itemsById.Values.AsEnumerable();
            if (activeOnly) results = results.Where(i => i.IsActive);
            return results.OrderBy(i => i.Sku, StringComparer.OrdinalIgnoreCase).Take(maxResults).ToList();
        }

        // Splits on fewer separators than the indexer, so "bread.flour" stays one term; because
        // the indexer split that word on '.', the term isn't indexed and goes to the substring
        // fallback.
        var terms = queryText.Trim().ToLowerInvariant().Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
        HashSet<string>? matchedIds = null;

        foreach (var term in terms)
        {
            // Long terms are cut to 12 characters to match the longest indexed prefix; for
            // example, "commercialdigital" becomes "commercialdi".
            string searchToken = term.Length > 12 ? term.Substring(0, 12) : term;
            // A hit means the term is a prefix of an indexed word or a 3-character substring of
            // one. For example, "flou" and "lou" both hit "flour", while "lour" is neither and
            // uses the fallback.
            if (_itemTokenIndex.TryGetValue(searchToken, out var bucket))
            {
                if (matchedIds == null) matchedIds = new HashSet<string>(bucket, StringComparer.Ordinal);
                else matchedIds.IntersectWith(bucket);
            }
            else
            {
                // Fallback to fast memory substring loop if prefix isn't pre-indexed
                var manualMatches = _itemsById.Values
                    .Where(i => i.Sku.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                i.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                i.Category.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(i => i.Id);
                // The fallback scans every item, inactive ones included, and checks only Sku, Name
                // and Category against the full term rather than the truncated one.
                if (matchedIds == null) matchedIds = new HashSet<string>(manualMatches, StringComparer.Ordinal);
                else matchedIds.IntersectWith(manualMatches);
            }

            // Once the intersection is empty, no later term can add matches back, so the search
            // stops early.
            if (matchedIds != null && matchedIds.Count == 0) return new List<InventoryItem>();
        }

        // Null only when the split left no terms, e.g. a query made only of spaces, hyphens and
        // underscores.
        if (matchedIds == null) return new List<InventoryItem>();

        // Ranking uses the whole trimmed query: an exact SKU match first, then a SKU prefix, then
        // a name prefix, then SKU order. For example, "cof" ranks "COF-COL-KG" above an item that
        // only mentions coffee later in its name.
        string trimmedQuery = queryText.Trim();
        return matchedIds.Select(id => _itemsById[id])
            .Where(i => !activeOnly || i.IsActive)
            .OrderByDescending(i => i.Sku.Equals(trimmedQuery, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(i => i.Sku.StartsWith(trimmedQuery, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(i => i.Name.StartsWith(trimmedQuery, StringComparison.OrdinalIgnoreCase))
            .ThenBy(i => i.Sku, StringComparer.OrdinalIgnoreCase)
            .Take(maxResults)
            .ToList();
    }

    /// <summary>
    /// Same AND search as the inventory version, but with no active filter, no result cap and no
    /// early stop on an empty intersection.
    /// </summary>
    public List<Customer> SearchCustomersIndexed(string? queryText)
    {
        // An empty query returns every customer, inactive ones included, ordered by name.
        if (string.IsNullOrWhiteSpace(queryText)) return GetAllCustomers();

        // Split on space, hyphen and underscore only, like the inventory search.
        var terms = queryText.Trim().ToLowerInvariant().Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
        HashSet<string>? matchedIds = null;

        foreach (var term in terms)
        {
            // Cut to the 12-character prefix cap used when indexing.
            string searchToken = term.Length > 12 ? term.Substring(0, 12) : term;
            if (_customerTokenIndex.TryGetValue(searchToken, out var bucket))
            {
                if (matchedIds == null) matchedIds = new HashSet<string>(bucket, StringComparer.Ordinal);
                else matchedIds.IntersectWith(bucket);
            }
            else
            {
                // The fallback checks Name, Code and Phone only, using the full term, across all
                // customers.
                var manualMatches = _customersById.Values
                    .Where(c => c.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                c.Code.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                c.Phone.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(c => c.Id);
                if (matchedIds == null) matchedIds = new HashSet<string>(manualMatches, StringComparer.Ordinal);
                else matchedIds.IntersectWith(manualMatches);
            }
        }

        // Null only when the query produced no terms after splitting.
        if (matchedIds == null) return new List<Customer>();
        // Every matched id is resolved through the primary map and sorted by name, with no result
        // cap.
        return matchedIds.Select(id => _customersById[id]).OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // ---------------------------------------------------------
    // MULTI-UOM RECALCULATION SERVICES
    // ---------------------------------------------------------
    public void SaveInvoice(Invoice invoice, out string? errorMessage)
    {
        // Runs in this order: convert line quantities, recalculate totals, check stock, return any
        // old deduction, deduct again, number the invoice, then index and log it. A stock failure
        // returns before any stored state changes.
        errorMessage = null;
        var cust = GetCustomerById(invoice.CustomerId);
        // A customer that can't be found counts as not tax-exempt.
        bool isTaxExempt = cust != null && cust.TaxExempt;

        // Each line gets its base-unit quantity from UnitOfMeasureEngine, and stock is tracked in
        // that unit; a line whose item is missing keeps its quantity unconverted.
        foreach (var line in invoice.Lines)
        {
            var item = GetInventoryItemById(line.ItemId);
            if (item != null)
            {
                line.BaseUom = item.BaseUom;
                line.BaseUomQuantity = UnitOfMeasureEngine.ConvertQuantity(line.Quantity, line.SelectedUom, item.BaseUom);
            }
            else line.BaseUomQuantity = line.Quantity;
        }

        invoice.RecalculateTotals(Settings, isTaxExempt);

        // The held copy, if any, supplies the old deduction, which is given back before the new
        // lines are deducted.
        var oldInv = GetInvoiceById(invoice.Id);
        bool wasDeducted = oldInv != null && oldInv.InventoryDeducted;
        // Any status other than Draft or Void takes stock, so the quantities are subtracted again
        // on every save.
        bool willDeduct = invoice.Status != InvoiceStatus.Draft && invoice.Status != InvoiceStatus.Void;

        // The check only runs when PreventNegativeStock is set; otherwise stock may go below zero.
        if (willDeduct && Settings.PreventNegativeStock)
        {
            foreach (var line in invoice.Lines)
            {
                var item = GetInventoryItemById(line.ItemId);
                if (item != null)
                {
                    // Stock already taken by the old version of this invoice counts as available.
                    // For example, with 10 on hand and 4 taken by the old invoice, 14 is
                    // available, and new lines needing 15 are rejected.
                    decimal availableStock = item.StockOnHand;
                    if (wasDeducted && oldInv != null)
                        availableStock += oldInv.Lines.Where(l => l.ItemId == item.Id).Sum(l => l.BaseUomQuantity);

                    // Every line of this item counts against the stock together.
                    decimal neededStock = invoice.Lines.Where(l => l.ItemId == item.Id).Sum(l => l.BaseUomQuantity);
                    // The error message reports both amounts in the item's base unit, with four
                    // decimals.
                    if (neededStock > availableStock)
                    {
                        errorMessage = $"Insufficient physical stock for [{item.Sku}] {item.Name}. Needed: {neededStock:N4} {item.BaseUom}, Available: {availableStock:N4} {item.BaseUom}.";
                        return;
                    }
                }
            }
        }

        // The old deduction is returned item by item through UpsertInventoryItem, each change
        // logged, before the new deduction is applied.
        if (wasDeducted && oldInv != null)
        {
            foreach (var line in oldInv.Lines)
            {
                var item = GetInventoryItemById(line.ItemId);
                if (item != null)
                {
                    item.StockOnHand += line.BaseUomQuantity;
                    UpsertInventoryItem(item);
                }
            }
            invoice.InventoryDeducted = false;
        }

        if (willDeduct)
        {
            foreach (var line in invoice.Lines)
            {
                var item = GetInventoryItemById(line.ItemId);
                if (item != null)
                {
                    // Each line subtracts separately, so two lines of the same item reduce stock
                    // twice.
                    item.StockOnHand -= line.BaseUomQuantity;
                    UpsertInventoryItem(item);
                }
            }
            invoice.InventoryDeducted = true;
        }

        // A number is assigned only when none is set. With NextInvoiceSequence at 1004 this gives
        // "INV-1004" and leaves the counter at 1005; SaveSettings logs the bumped counter before
        // the invoice frame.
        if (string.IsNullOrWhiteSpace(invoice.InvoiceNumber))
        {
            invoice.InvoiceNumber = $"INV-{Settings.NextInvoiceSequence++}";
            SaveSettings(Settings);
        }

        IndexInvoice(invoice);
        // The invoice frame comes after the stock and settings frames, so replay rebuilds them in
        // the same order.
        AppendWalFrame(WalRecordType.InvoiceUpsert, w => invoice.WriteTo(w));
    }

    public void RecordInvoicePaymentReceipt(Receipt receipt, out string? errorMessage)
    {
        errorMessage = null;
        // Nothing is changed when the receipt has no allocations.
        if (receipt.Allocations == null || receipt.Allocations.Count == 0)
        {
            errorMessage = "Please allocate the payment to at least one open invoice.";
            return;
        }

        // The type is forced so that DeleteReceipt later reverses allocations rather than stock.
        receipt.Type = ReceiptType.InvoicePayment;

        foreach (var alloc in receipt.Allocations)
        {
            // Non-positive allocations are skipped and left as they are on the receipt.
            if (alloc.AppliedAmount <= 0) continue;
            var inv = GetInvoiceById(alloc.InvoiceId);
            if (inv != null)
            {
                // Only what the balance takes is kept on the allocation, so deleting the receipt
                // gives back exactly what was applied.
                alloc.AppliedAmount = Math.Min(alloc.AppliedAmount, Math.Max(0m, inv.TotalAmount - inv.AmountPaid));
                // For example, total 640, already paid 300 and 500 offered: the allocation is cut
                // to 340 and AmountPaid becomes 640.
                inv.AmountPaid = Math.Min(inv.TotalAmount, inv.AmountPaid + alloc.AppliedAmount);
                var cust = GetCustomerById(inv.CustomerId);
                inv.RecalculateTotals(Settings, cust != null && cust.TaxExempt);
                IndexInvoice(inv);
                // Each invoice is logged as it is updated, before the receipt frame.
                AppendWalFrame(WalRecordType.InvoiceUpsert, w => inv.WriteTo(w));
            }
        }
        // Summed after clamping, so the receipt total matches what was actually applied to the
        // invoices.
        receipt.TotalAmount = receipt.Allocations.Sum(a => a.AppliedAmount);

        if (string.IsNullOrWhiteSpace(receipt.ReceiptNumber))
        {
            // RCP and POS numbers share NextReceiptSequence, so the two prefixes never reuse a
            // number.
            receipt.ReceiptNumber = $"RCP-{Settings.NextReceiptSequence++}";
            SaveSettings(Settings);
        }

        IndexReceipt(receipt);
        AppendWalFrame(WalRecordType.ReceiptUpsert, w => receipt.WriteTo(w));
    }

    /// <summary>
    /// Works in two passes: convert and check every line first, then subtract stock, so a failed
    /// check leaves stock untouched.
    /// </summary>
    public void RecordDirectCashSaleReceipt(Receipt receipt, out string? errorMessage)
    {
        errorMessage = null;
        if (receipt.PosLines == null || receipt.PosLines.Count == 0)
        {
            errorMessage = "Please add at least one inventory item to the Cash Sales Receipt.";
            return;
        }

        // Forced so that DeleteReceipt returns stock instead of reversing invoice payments.
        receipt.Type = ReceiptType.DirectCashSale;
        foreach (var line in receipt.PosLines)
        {
            var item = GetInventoryItemById(line.ItemId);
            if (item != null)
            {
                line.BaseUom = item.BaseUom;
                // Converted to the item's base unit, which is the unit stock is kept in.
                line.BaseUomQuantity = UnitOfMeasureEngine.ConvertQuantity(line.Quantity, line.SelectedUom, item.BaseUom);

                // Every line of this item counts against the stock together.
                decimal neededStock = receipt.PosLines.Where(l => l.ItemId == item.Id).Sum(l => l.BaseUomQuantity);
                // The sum includes every line of the same item; the check made at that item's last
                // line sees all of those lines already converted.
                if (Settings.PreventNegativeStock && neededStock > item.StockOnHand)
                {
                    errorMessage = $"Insufficient physical stock for [{item.Sku}] {item.Name}. Needed: {neededStock:N4} {item.BaseUom}, Available: {item.StockOnHand:N4} {item.BaseUom}.";
                    return;
                }
            }
        }

        foreach (var line in receipt.PosLines)
        {
            var item = GetInventoryItemById(line.ItemId);
            if (item != null)
            {
                // Lines whose item is missing are skipped, and stock may go below zero when
                // PreventNegativeStock is off.
                item.StockOnHand -= line.BaseUomQuantity;
                UpsertInventoryItem(item);
            }
        }

        if (string.IsNullOrWhiteSpace(receipt.ReceiptNumber))
        {
            // Uses the shared receipt counter with a POS prefix, and logs the bumped settings
            // before the receipt.
            receipt.ReceiptNumber = $"POS-{Settings.NextReceiptSequence++}";
            SaveSettings(Settings);
        }

        // The receipt is indexed and logged only after all its stock changes are logged.
        IndexReceipt(receipt);
        AppendWalFrame(WalRecordType.ReceiptUpsert, w => receipt.WriteTo(w));
    }

    /// <summary>
    /// With a customer id, the customer's invoice ids are filtered through the open set; without
    /// one, the whole open set is used.
    /// </summary>
    public List<Invoice> GetOpenInvoices(string? customerId = null)
    {
        IEnumerable<Invoice> results;
        if (!string.IsNullOrWhiteSpace(customerId))
        {
            // An unknown customer gives an empty list, not every invoice.
            if (!_invoiceIdsByCustomer.TryGetValue(customerId, out var bucket)) return new List<Invoice>();
            results = bucket.Where(id => _openInvoiceIds.Contains(id)).Select(id => _invoicesById[id]);
        }
        else results = _openInvoiceIds.Select(id => _invoicesById[id]);

        // BalanceDue is checked again and the results are ordered by due date, oldest first, then
        // by invoice number.
        return results.Where(inv => inv.BalanceDue > 0)
                      .OrderBy(inv => inv.DueDate)
                      .ThenBy(inv => inv.InvoiceNumber)
                      .ToList();
    }

    /// <summary>
    /// Ordered newest first by invoice date, with the invoice number breaking ties.
    /// </summary>
    public List<Invoice> GetAllInvoices(string? customerId = null)
    {
        if (!string.IsNullOrWhiteSpace(customerId))
        {
            if (!_invoiceIdsByCustomer.TryGetValue(customerId, out var bucket)) return new List<Invoice>();
            return bucket.Select(id => _invoicesById[id])
                         .OrderByDescending(i => i.InvoiceDate)
                         .ThenByDescending(i => i.InvoiceNumber)
                         .ToList();
        }

        return _invoicesById.Values
            .OrderByDescending(i => i.InvoiceDate)
            .ThenByDescending(i => i.InvoiceNumber)
            .ToList();
    }

    /// <summary>
    /// Ordered newest first by receipt date; an unknown customer id gives an empty list.
    /// </summary>
    public List<Receipt> GetAllReceipts(string? customerId = null)
    {
        if (!string.IsNullOrWhiteSpace(customerId))
        {
            if (!_receiptIdsByCustomer.TryGetValue(customerId, out var bucket)) return new List<Receipt>();
            return bucket.Select(id => _receiptsById[id])
                         .OrderByDescending(r => r.ReceiptDate)
                         .ToList();
        }

        return _receiptsById.Values.OrderByDescending(r => r.ReceiptDate).ToList();
    }

    /// <summary>
    /// Adds the BalanceDue of the customer's invoices that are in the open set. For example, open
    /// balances of 120 and 80 give 200, while a Draft with a balance adds nothing.
    /// </summary>
    public decimal GetCustomerOpenBalance(string customerId)
    {
        if (string.IsNullOrWhiteSpace(customerId) || !_invoiceIdsByCustomer.TryGetValue(customerId, out var bucket))
            return 0m;

        decimal sum = 0m;
        foreach (var invId in bucket)
        {
            // The open-set check leaves out Draft and Void invoices even when they carry a
            // balance.
            if (_openInvoiceIds.Contains(invId) && _invoicesById.TryGetValue(invId, out var inv))
                sum += inv.BalanceDue;
        }
        return sum;
    }

    // ---------------------------------------------------------
    // FACTORY DATASET SEEDING
    // ---------------------------------------------------------
    private void SeedInitialSampleData()
    {
        // Seed records are only indexed, never logged; the compaction that follows seeding is what
        // persists them.
        var cust1 = new Customer { Code = "CUST-101", Name = "Hudson Valley Roasters LLC", ContactPerson = "Elena Rostova", Phone = "(201) 555-0142", Email = "ap@hudsonroasters.local",
            BillingAddress = "450 River Rd, Edgewater, NJ 07020", ShippingAddress = "450 River Rd, Dock B, Edgewater, NJ 07020", PaymentTermsDays = 30, CreditLimit = 25000m };
        var cust2 = new Customer { Code = "CUST-102", Name = "Bergen Artisan Bakery", ContactPerson = "Marco Bellini", Phone = "(201) 555-0188", Email = "orders@bergenbakery.local",
            BillingAddress = "128 Main St, Fort Lee, NJ 07024", ShippingAddress = "128 Main St, Rear Entrance, Fort Lee, NJ 07024", PaymentTermsDays = 15, CreditLimit = 15000m };
        var cust3 = new Customer { Code = "CUST-103", Name = "Tri-State Grocers Corp", ContactPerson = "David Kim", Phone = "(973) 555-0164", Email = "accounting@tristategrocers.local",
            BillingAddress = "880 Industrial Pkwy, Newark, NJ 07105", ShippingAddress = "880 Industrial Pkwy, Warehouse 4, Newark, NJ 07105", PaymentTermsDays = 30, CreditLimit = 50000m };

        // Register a special editable 'Walk-In Cash Customer' placeholder in the database
        var cashCust = new Customer
        {
            Code = "CASH-001",
            Name = "Walk-In Cash Customer",
            ContactPerson = "Front Counter",
            Phone = "",
            Email = "",
            BillingAddress = "Point of Sale / Counter",
            ShippingAddress = "Point of Sale / Counter",
            PaymentTermsDays = 0,
            CreditLimit = 0m
        };

        // Records are indexed directly, not through the Upsert methods, so no log frames are
        // written and no timestamps are set.
        IndexCustomer(cust1);
        IndexCustomer(cust2);
        IndexCustomer(cust3);
        IndexCustomer(cashCust);

        // Stock values are in each item's BaseUom, the unit that quantity conversion targets.
        var items = new[] {
            new InventoryItem { Sku = "COF-COL-KG", Name = "Colombian Supremo Whole Bean Coffee", Category = "Coffee & Tea (Weight)", Description = "Single-origin Arabica whole bean coffee, medium roast (sold by weight: kg, g, lb, oz)", MeasureCategory = UomCategory.Weight, BaseUom = "kg", UnitCost = 11.50m, UnitPrice = 19.80m, StockOnHand = 145.5000m, ReorderPoint = 25.0m, IsTaxable = false },
            new InventoryItem { Sku = "FLR-ORG-LB", Name = "Organic Unbleached Bread Flour", Category = "Baking Ingredients (Weight)", Description = "High-protein artisan bread flour (stocked in lb, convertible to oz, kg, g)", MeasureCategory = UomCategory.Weight, BaseUom = "lb", UnitCost = 0.85m, UnitPrice = 1.60m, StockOnHand = 820.0000m, ReorderPoint = 150.0m, IsTaxable = false },
            new InventoryItem { Sku = "CHC-BEL-KG", Name = "Belgian 70% Dark Chocolate Couverture Drops", Category = "Confectionery (Weight)", Description = "Premium dark chocolate callets for pastry and ganache", MeasureCategory = UomCategory.Weight, BaseUom = "kg", UnitCost = 14.00m, UnitPrice = 24.50m, StockOnHand = 62.2500m, ReorderPoint = 15.0m, IsTaxable = true },
            new InventoryItem { Sku = "SPC-SAF-OZ", Name = "Spanish Coupe Grade Saffron Threads", Category = "Spices (Weight)", Description = "Pure La Mancha saffron threads (stocked in oz, convertible to g/lb)", MeasureCategory = UomCategory.Weight, BaseUom = "oz", UnitCost = 42.00m, UnitPrice = 75.00m, StockOnHand = 18.5000m, ReorderPoint = 5.0m, IsTaxable = true },
            new InventoryItem { Sku = "PKG-CUP-BOX", Name = "12oz Double-Wall Kraft Hot Cups (Case of 500)", Category = "Packaging (Quantity)", Description = "Insulated eco-friendly kraft paper cups, 500 cups per box", MeasureCategory = UomCategory.Quantity, BaseUom = "box", UnitCost = 34.00m, UnitPrice = 58.00m, StockOnHand = 42.0000m, ReorderPoint = 10.0m, IsTaxable = true },
            new InventoryItem { Sku = "EQP-SCL-PCS", Name = "Commercial Digital Portion Scale (30kg / 66lb)", Category = "Equipment (Quantity)", Description = "NTEP legal-for-trade stainless steel bench scale with tare & unit toggle", MeasureCategory = UomCategory.Quantity, BaseUom = "pcs", UnitCost = 88.00m, UnitPrice = 149.00m, StockOnHand = 7.0000m, ReorderPoint = 5.0m, IsTaxable = true },
            new InventoryItem { Sku = "OIL-EVOO-L", Name = "Cold-Pressed Extra Virgin Olive Oil", Category = "Oils & Liquids (Volume)", Description = "First cold-pressed Mediterranean olive oil (stocked in Liters, convertible to mL/gal)", MeasureCategory = UomCategory.Volume, BaseUom = "L", UnitCost = 7.20m, UnitPrice = 13.50m, StockOnHand = 95.0000m, ReorderPoint = 20.0m, IsTaxable = false }
        };

        foreach (var i in items)
        {
            IndexInventoryItem(i);
        }

        // 3 Open/Partial Invoices
        var inv1 = new Invoice
        {
            InvoiceNumber = "INV-1001", CustomerId = cust1.Id, CustomerName = cust1.Name, InvoiceDate = DateTime.Today.AddDays(-48), DueDate = DateTime.Today.AddDays(-18),
            Status = InvoiceStatus.Partial, TaxRatePercent = Settings.DefaultTaxRatePercent, ShippingAmount = 25.00m, AmountPaid = 300.00m, InventoryDeducted = true, Notes = "Partial check #4021 received; balance pending.",
            Lines = new List<DocumentLineItem> {
                new DocumentLineItem { ItemId = items[0].Id, Sku = items[0].Sku, ItemName = items[0].Name, Description = items[0].Description, SelectedUom = "kg", BaseUom = "kg", Quantity = 25.00m, BaseUomQuantity = 25.00m, UnitPrice = 19.80m, IsTaxable = false },
                new DocumentLineItem { ItemId = items[4].Id, Sku = items[4].Sku, ItemName = items[4].Name, Description = items[4].Description, SelectedUom = "box", BaseUom = "box", Quantity = 4.00m, BaseUomQuantity = 4.00m, UnitPrice = 58.00m, IsTaxable = true }
            }
        };
        // Totals use the default tax rate without tax exemption, since none of the seeded
        // customers is marked exempt.
        inv1.RecalculateTotals(Settings, false);

        var inv2 = new Invoice
        {
            InvoiceNumber = "INV-1002", CustomerId = cust2.Id, CustomerName = cust2.Name, InvoiceDate = DateTime.Today.AddDays(-65), DueDate = DateTime.Today.AddDays(-50),
            Status = InvoiceStatus.Open, TaxRatePercent = Settings.DefaultTaxRatePercent, ShippingAmount = 15.00m, AmountPaid = 0.00m, InventoryDeducted = true, Notes = "Net 15 terms - follow up on past-due balance.",
            Lines = new List<DocumentLineItem> {
                new DocumentLineItem { ItemId = items[1].Id, Sku = items[1].Sku, ItemName = items[1].Name, Description = items[1].Description, SelectedUom = "lb", BaseUom = "lb", Quantity = 150.00m, BaseUomQuantity = 150.00m, UnitPrice = 1.60m, IsTaxable = false },
                new DocumentLineItem { ItemId = items[2].Id, Sku = items[2].Sku, ItemName = items[2].Name, Description = items[2].Description, SelectedUom = "kg", BaseUom = "kg", Quantity = 12.50m, BaseUomQuantity = 12.50m, UnitPrice = 24.50m, IsTaxable = true }
            }
        };
        inv2.RecalculateTotals(Settings, false);

        var inv3 = new Invoice
        {
            InvoiceNumber = "INV-1003", CustomerId = cust3.Id, CustomerName = cust3.Name, InvoiceDate = DateTime.Today.AddDays(-5), DueDate = DateTime.Today.AddDays(25),
            Status = InvoiceStatus.Open, TaxRatePercent = Settings.DefaultTaxRatePercent, ShippingAmount = 40.00m, AmountPaid = 0.00m, InventoryDeducted = true, Notes = "Delivered to Warehouse 4.",
            Lines = new List<DocumentLineItem> {
                new DocumentLineItem { ItemId = items[5].Id, Sku = items[5].Sku, ItemName = items[5].Name, Description = items[5].Description, SelectedUom = "pcs", BaseUom = "pcs", Quantity = 3.00m, BaseUomQuantity = 3.00m, UnitPrice = 149.00m, IsTaxable = true },
                new DocumentLineItem { ItemId = items[6].Id, Sku = items[6].Sku, ItemName = items[6].Name, Description = items[6].Description, SelectedUom = "L", BaseUom = "L", Quantity = 20.00m, BaseUomQuantity = 20.00m, UnitPrice = 13.50m, IsTaxable = false }
            }
        };
        inv3.RecalculateTotals(Settings, false);

        // Set past the seeded numbers so the next generated invoice number can't repeat INV-1003.
        Settings.NextInvoiceSequence = 1004;
        // InventoryDeducted is set on these invoices but stock is not changed here, so deleting
        // one adds its quantities to the seeded stock.
        IndexInvoice(inv1);
        IndexInvoice(inv2);
        IndexInvoice(inv3);

        // receipts
        var rec1 = new Receipt
        {
            ReceiptNumber = "RCP-5001", Type = ReceiptType.InvoicePayment, CustomerId = cust1.Id, CustomerName = cust1.Name,
            ReceiptDate = DateTime.Today.AddDays(-20), PaymentMethod = "Check", ReferenceNumber = "CHK-4021", TotalAmount = 300.00m, Notes = "Partial payment toward INV-1001",
            Allocations = new List<InvoicePaymentAllocation> { new InvoicePaymentAllocation { InvoiceId = inv1.Id, InvoiceNumber = inv1.InvoiceNumber, AppliedAmount = 300.00m } }
        };

        // Set past RCP-5001 so the next RCP or POS receipt continues at 5002.
        Settings.NextReceiptSequence = 5002;
        // The 300 allocation matches inv1's AmountPaid, which was set directly rather than applied
        // through RecordInvoicePaymentReceipt; deleting this receipt lowers that amount to zero.
        IndexReceipt(rec1);
    }
}
