using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxviTix.Sync.Api;

/// <summary>The saved connection: its state, the tokens, and the account binding.</summary>
public sealed class ConnectionRecord
{
    public ConnectionState State { get; set; }
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public DateTimeOffset AccessExpiresAt { get; set; }
    public string Scope { get; set; } = "";
    public long Account { get; set; }
    public long Family { get; set; }
    public long Generation { get; set; }
    public string Username { get; set; } = "";

    /// <summary>
    /// A new struct is built on each read from Account and Generation; Family and tokens play no
    /// part in it.
    /// </summary>
    public LinkBinding Binding => new(Account, Generation);

    /// <summary>
    /// MemberwiseClone is shallow, but every field is a value type or an immutable string, so the
    /// copy shares no state that can change.
    /// </summary>
    public ConnectionRecord Copy() => (ConnectionRecord)MemberwiseClone();
}

/// <summary>
/// The link binding: one account plus its credential generation. A changed value means
/// the connection now belongs to different ground.
/// </summary>
public readonly struct LinkBinding : IEquatable<LinkBinding>
{
    public LinkBinding(long account, long generation)
    {
        Account = account;
        Generation = generation;
    }

    public long Account { get; }
    public long Generation { get; }

    public bool Equals(LinkBinding other) => Account == other.Account && Generation == other.Generation;
    public override bool Equals(object? obj) => obj is LinkBinding other && Equals(other);
    /// <summary>
    /// Account is multiplied by 397 before truncation so that bindings differing only in account
    /// spread across hash values.
    /// </summary>
    public override int GetHashCode() => unchecked((int)(Account * 397L) ^ (int)Generation);
    public override string ToString() => $"account {Account}, generation {Generation}";
}

/// <summary>
/// The stored connection carries a different binding than the one the caller read: the
/// caller reads the connection afresh.
/// </summary>
public sealed class LinkChangedException : Exception
{
    public LinkChangedException(LinkBinding expected, LinkBinding stored)
        : base($"the link changed: expected {expected}, stored {stored}")
    {
        Expected = expected;
        Stored = stored;
    }

    public LinkBinding Expected { get; }
    public LinkBinding Stored { get; }
}
