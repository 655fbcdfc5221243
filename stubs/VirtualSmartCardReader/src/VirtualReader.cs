// A stand-in for a smart-card reader device (PC/SC reader plus the card's own operating system).
// The reader is a folder: a card file (*.card, see VirtualCard) placed in it inserts the card,
// deleting it removes the card. The folder is polled; the card file is read and written on every
// operation, so PIN tries survive a restart and other processes can look at the card.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace VirtualSmartCardReader
{
    /// <summary>Failure of a card operation: no card, PIN not verified, unknown key, ...</summary>
    public sealed class CardException : Exception
    {
        public CardException(string message) : base(message) { }
    }

    /// <summary>Outcome of a PIN verification.</summary>
    public sealed class PinStatus
    {
        public PinStatus(bool verified, int triesLeft) { Verified = verified; TriesLeft = triesLeft; }
        public bool Verified { get; }
        /// <summary>Tries left after this verification; 0 means the PIN is locked.</summary>
        public int TriesLeft { get; }
    }

    public sealed class VirtualReader : IDisposable
    {
        /// <summary>Environment variable that names the reader's folder.</summary>
        public const string FolderVariable = "VIRTUAL_SMARTCARD_READER_DIR";
        public const string CardFileExtension = ".card";

        private readonly object _lock = new object();
        private readonly object _refreshLock = new object();
        private readonly SemaphoreSlim _transaction = new SemaphoreSlim(1, 1);
        private readonly Timer _timer;
        private string _cardPath;
        private string _cardId;
        private bool _pinVerified;
        private bool _inTransaction;
        private bool _disposed;

        /// <summary>The folder from <see cref="FolderVariable"/>, else "VirtualSmartCardReader" under the temp folder.</summary>
        public static string DefaultFolder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable(FolderVariable);
                return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "VirtualSmartCardReader") : folder;
            }
        }

        public VirtualReader(string folder = null)
        {
            Folder = folder ?? DefaultFolder;
            Directory.CreateDirectory(Folder);
            Refresh();
            _timer = new Timer(_ => Tick(), null, 200, 200);
        }

        public string Name => "Virtual Smart Card Reader 0";
        public string Folder { get; }

        public event EventHandler CardInserted;
        public event EventHandler CardRemoved;

        public bool IsCardPresent { get { lock (_lock) return _cardPath != null; } }

        /// <summary>Looks at the folder now, as each timer tick does. Raises CardRemoved/CardInserted on change.</summary>
        private void Refresh()
        {
            // One look at a time, events included, so a removal is never reported before the
            // insertion it follows.
            lock (_refreshLock)
                RefreshOnce();
        }

        /// <summary>A timer tick skips its look while another one runs.</summary>
        private void Tick()
        {
            if (!Monitor.TryEnter(_refreshLock))
                return;
            try
            {
                RefreshOnce();
            }
            finally
            {
                Monitor.Exit(_refreshLock);
            }
        }

        private void RefreshOnce()
        {
            bool removed = false, inserted = false;
            lock (_lock)
            {
                if (_disposed)
                    return;
                string path = null, id = null;
                string[] files;
                try
                {
                    files = Directory.GetFiles(Folder).Where(f => f.EndsWith(CardFileExtension, StringComparison.OrdinalIgnoreCase)).OrderBy(f => f, StringComparer.Ordinal).ToArray();
                }
                catch (IOException)
                {
                    // The folder itself is gone: no card.
                    files = new string[0];
                }
                foreach (var file in files)
                {
                    try
                    {
                        var card = VirtualCard.Load(file);
                        path = file;
                        id = card.Id;
                        break;
                    }
                    catch (Exception) when (file == _cardPath)
                    {
                        // Being rewritten right now: the card is still there.
                        path = file;
                        id = _cardId;
                        break;
                    }
                    catch (Exception)
                    {
                        // Not (yet) a whole card file; looked at again on the next poll.
                    }
                }

                if (path == _cardPath && id == _cardId)
                    return;
                if (_cardPath != null)
                {
                    removed = true;
                    ResetState();
                }
                _cardPath = path;
                _cardId = id;
                inserted = path != null;
            }
            if (removed)
                CardRemoved?.Invoke(this, EventArgs.Empty);
            if (inserted)
                CardInserted?.Invoke(this, EventArgs.Empty);
        }

        private void ResetState()
        {
            _pinVerified = false;
            if (_inTransaction)
            {
                _inTransaction = false;
                _transaction.Release();
            }
        }

        /// <summary>Runs an operation on the inserted card; when it returns true the card file is saved.</summary>
        private T WithCard<T>(Func<VirtualCard, Tuple<T, bool>> operation)
        {
            lock (_lock)
            {
                if (_cardPath == null)
                    throw new CardException("No card in reader " + Name);
                VirtualCard card;
                try
                {
                    card = VirtualCard.Load(_cardPath);
                }
                catch (Exception e) when (e is IOException || e is InvalidOperationException)
                {
                    throw new CardException("Card removed: " + e.Message);
                }
                var result = operation(card);
                if (result.Item2)
                    card.Save(_cardPath);
                return result.Item1;
            }
        }

        /// <summary>Base64 of the card's answer-to-reset.</summary>
        public string AtrBase64 => WithCard(card => Tuple.Create(card.Atr, false));

        public bool IsPersonalized => WithCard(card => Tuple.Create(card.IsPersonalized, false));

        public string Label => WithCard(card => Tuple.Create(card.Label, false));

        /// <summary>The card's keys (certificates without private keys).</summary>
        public IReadOnlyList<CardKey> Keys => WithCard(card => Tuple.Create<IReadOnlyList<CardKey>, bool>(
            card.Keys.Select(k => new CardKey { Id = k.Id, Usage = k.Usage, Certificate = k.Certificate }).ToList(), false));

        public IReadOnlyList<X509Certificate2> CaCertificates => WithCard(card => Tuple.Create<IReadOnlyList<X509Certificate2>, bool>(
            card.CaCertificates.Select(c => new X509Certificate2(Convert.FromBase64String(c))).ToList(), false));

        /// <summary>Tries left without trying.</summary>
        public int TriesLeft => WithCard(card => Tuple.Create(card.TriesLeft, false));

        /// <summary>Verifies the PIN. A wrong PIN costs a try; at 0 tries the card is locked and no PIN is accepted.</summary>
        public PinStatus VerifyPin(string pin) => WithCard(card => Tuple.Create(Verify(card, pin), true));

        private PinStatus Verify(VirtualCard card, string pin)
        {
            if (card.TriesLeft <= 0)
            {
                _pinVerified = false;
                return new PinStatus(false, 0);
            }
            _pinVerified = pin != null && pin == card.Pin;
            card.TriesLeft = _pinVerified ? card.MaxTries : card.TriesLeft - 1;
            return new PinStatus(_pinVerified, card.TriesLeft);
        }

        /// <summary>Signs a hash (PKCS#1 v1.5) with the key <paramref name="keyId"/>; needs a verified PIN.</summary>
        public byte[] SignHash(string keyId, byte[] hash, HashAlgorithmName hashAlgorithm) => WithCard(card =>
        {
            using (var certificate = KeyWithPin(card, keyId))
            {
                var key = (RSA)certificate.PrivateKey;
                return Tuple.Create(key.SignHash(hash, hashAlgorithm, RSASignaturePadding.Pkcs1), false);
            }
        });

        /// <summary>The certificate of <paramref name="keyId"/> bound to its card key (for TLS); needs a verified PIN.</summary>
        public X509Certificate2 GetCertificateWithKey(string keyId) => WithCard(card => Tuple.Create(KeyWithPin(card, keyId), false));

        private X509Certificate2 KeyWithPin(VirtualCard card, string keyId)
        {
            var key = card.Keys.FirstOrDefault(k => k.Id == keyId) ?? throw new CardException("No key " + keyId + " on the card");
            if (!_pinVerified)
                throw new CardException("Security status not satisfied: PIN not verified");
            return key.GetCertificateWithKey();
        }

        /// <summary>Cold or warm reset: the PIN is no longer verified. Returns the ATR.</summary>
        public byte[] Reset(bool cold) => WithCard(card =>
        {
            _pinVerified = false;
            return Tuple.Create(Convert.FromBase64String(card.Atr), false);
        });

        /// <summary>Exclusive access; waits up to 30 seconds for a running transaction to end.</summary>
        public void BeginTransaction()
        {
            if (!IsCardPresent)
                throw new CardException("No card in reader " + Name);
            if (!_transaction.Wait(TimeSpan.FromSeconds(30)))
                throw new CardException("Reader is in use by another transaction");
            lock (_lock)
                _inTransaction = true;
        }

        public void EndTransaction()
        {
            lock (_lock)
            {
                if (!_inTransaction)
                    return;
                _inTransaction = false;
                _transaction.Release();
            }
        }

        /// <summary>
        /// Sends a raw command APDU and returns the response APDU (data + SW1 SW2). Every exchange is
        /// recorded in the card file. Answers: SELECT 9000; VERIFY
        /// (INS 20, PIN in ASCII, FF padding ignored) 9000 / 63Cn / 6983, without data the tries
        /// left; CHANGE REFERENCE DATA (INS 24; P1 01: new PIN, P1 00: old PIN then new PIN) sets
        /// the PIN; GET CHALLENGE (INS 84) random bytes; SET STATUS 80 F0 80 0F marks the card
        /// personalised; anything else 9000.
        /// </summary>
        public byte[] Transmit(byte[] command) => WithCard(card =>
        {
            var response = Answer(card, command ?? new byte[0]);
            var record = new ApduRecord { Command = Hex(command), Response = Hex(response) };
            card.Apdus.Add(record);
            return Tuple.Create(response, true);
        });

        private byte[] Answer(VirtualCard card, byte[] apdu)
        {
            if (apdu.Length < 4)
                return new byte[] { 0x67, 0x00 };
            byte cla = apdu[0], ins = apdu[1], p1 = apdu[2], p2 = apdu[3];
            var data = apdu.Length > 5 ? apdu.Skip(5).Take(apdu[4]).ToArray() : new byte[0];
            switch (ins)
            {
                case 0x20:
                    if (data.Length == 0)
                        return card.TriesLeft == 0 ? Sw(0x6983) : _pinVerified ? Sw(0x9000) : Sw(0x63C0 | card.TriesLeft);
                    var status = Verify(card, PinText(data));
                    return status.Verified ? Sw(0x9000) : status.TriesLeft == 0 ? Sw(0x6983) : Sw(0x63C0 | status.TriesLeft);
                case 0x24:
                    // A new value alone (P1 01) only while the card is blank or its PIN is verified.
                    if (p1 == 0x01 && card.IsPersonalized && !_pinVerified)
                        return Sw(0x6982);
                    var text = PinText(data);
                    if (p1 == 0x00)
                    {
                        var old = card.Pin ?? string.Empty;
                        var check = Verify(card, text.StartsWith(old) ? old : text);
                        if (!check.Verified)
                            return check.TriesLeft == 0 ? Sw(0x6983) : Sw(0x63C0 | check.TriesLeft);
                        text = text.Substring(old.Length);
                    }
                    card.Pin = text;
                    card.TriesLeft = card.MaxTries;
                    return Sw(0x9000);
                case 0x84:
                    var challenge = new byte[apdu.Length == 5 && apdu[4] != 0 ? apdu[4] : 8];
                    using (var random = RandomNumberGenerator.Create())
                        random.GetBytes(challenge);
                    return challenge.Concat(Sw(0x9000)).ToArray();
                case 0xF0 when cla == 0x80 && p1 == 0x80 && p2 == 0x0F:
                    card.IsPersonalized = true;
                    return Sw(0x9000);
                default:
                    return Sw(0x9000);
            }
        }

        private static string PinText(byte[] data) => Encoding.ASCII.GetString(data.Where(b => b != 0xFF && b != 0x00).ToArray());

        private static byte[] Sw(int sw) => new[] { (byte)(sw >> 8), (byte)sw };

        private static string Hex(byte[] bytes) => BitConverter.ToString(bytes ?? new byte[0]).Replace("-", string.Empty);

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                    return;
                _disposed = true;
            }
            _timer.Dispose();
        }
    }
}
