namespace IxviTix.Sync.Engine
{
    /// <summary>What the host knows of its own installation for a Link.</summary>
    public sealed class LinkOptions
    {
        /// <summary>The client's ID.</summary>
        public string ClientId { get; set; } = "";

        /// <summary>The API the grant is issued for.</summary>
        public string Resource { get; set; } = "https://api.catalog.example";

        /// <summary>The grant's scope.</summary>
        public string Scope { get; set; } = "library:read library:write scrobble:write";

        /// <summary>Where the client runs.</summary>
        public string InstallationId { get; set; } = "";

        /// <summary>How the client names the installation to its owner.</summary>
        public string Label { get; set; } = "";
    }

    /// <summary>What the owner reads off to approve a Link.</summary>
    public sealed class LinkStart
    {
        /// <summary>
        /// Values are stored as given; none is checked here.
        /// </summary>
        public LinkStart(string userCode, string verificationUri, System.DateTimeOffset expiresAt)
        {
            UserCode = userCode;
            VerificationUri = verificationUri;
            ExpiresAt = expiresAt;
        }

        public string UserCode { get; }
        public string VerificationUri { get; }
        public System.DateTimeOffset ExpiresAt { get; }
    }

    /// <summary>The server could not open a Link.</summary>
    public sealed class LinkStartFailedException : System.Exception
    {
        /// <summary>
        /// Reason keeps the bare cause, without the message's "the link could not start:" prefix.
        /// </summary>
        public LinkStartFailedException(string reason) : base("the link could not start: " + reason) => Reason = reason;

        public string Reason { get; }
    }
}
