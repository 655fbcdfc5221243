using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Nl.Lanmero.Cid.Client.Sdk.Core.Store
{
    internal interface ISessionStore
    {
        void Store(SessionStoreEntry sessionStoreEntry);

        /// <summary>
        /// The entry of the session, or null when it is unknown.
        /// </summary>
        SessionStoreEntry Fetch(Guid sessionId);

        void Remove(Guid sessionId);
    }

    /// <summary>
    /// The open sessions of one instance, by session id.
    /// </summary>
    internal class SessionStore : ISessionStore
    {
        private readonly ConcurrentDictionary<Guid, SessionStoreEntry> _entries = new ConcurrentDictionary<Guid, SessionStoreEntry>();

        public void Store(SessionStoreEntry sessionStoreEntry)
        {
            _entries[sessionStoreEntry.SessionId] = sessionStoreEntry;
        }

        public SessionStoreEntry Fetch(Guid sessionId)
        {
            _entries.TryGetValue(sessionId, out var sessionStoreEntry);
            return sessionStoreEntry;
        }

        public void Remove(Guid sessionId)
        {
            _entries.TryRemove(sessionId, out _);
        }
    }

    /// <summary>
    /// A session: the proxy it runs on, the card it was opened with and the warnings of that
    /// card's certificates.
    /// </summary>
    internal class SessionStoreEntry
    {
        public SessionStoreEntry(Guid sessionId, IServiceProxy serviceProxy)
        {
            SessionId = sessionId;
            ServiceProxy = serviceProxy;
        }

        public Guid SessionId { get; }

        public IServiceProxy ServiceProxy { get; }

        public SecureElement SecureElement { get; set; }

        public CertificateWarningsCache CertificateWarningsCache { get; } = new CertificateWarningsCache();
    }

    /// <summary>
    /// The validation warnings of each certificate, by its base64 value, so that a transaction can
    /// report those of the certificate that signed.
    /// </summary>
    internal class CertificateWarningsCache
    {
        private readonly ConcurrentDictionary<string, List<CertificateWarning>> _warnings = new ConcurrentDictionary<string, List<CertificateWarning>>();

        public void CacheWarningsFor(Certificate certificate, List<CertificateWarning> warnings)
        {
            _warnings[certificate.RawValue] = warnings;
        }

        public List<CertificateWarning> WarningsFor(Certificate certificate)
        {
            if (certificate != null && _warnings.TryGetValue(certificate.RawValue, out var warnings))
                return new List<CertificateWarning>(warnings);
            return new List<CertificateWarning>();
        }
    }
}
