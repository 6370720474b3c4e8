/*
 * Defines a small SQL abstraction: a database that begins transactions, each running parameterised
 * statements and queries until Commit. It also defines enums for stop evidence and title lookup.
 */
using System;
using System.Collections.Generic;

namespace IxviTix.Sync.Persistence
{
    public interface ISqlDatabase
    {
        ISqlTransaction Begin();
    }

    public interface ISqlTransaction : IDisposable
    {
        int Execute(string sql, params object[] args);
        IReadOnlyList<SqlRow> Query(string sql, params object[] args);
        void Commit();
    }

    public enum StopEvidence
    {
        NoStart,
        AlreadyConsumed,
        Evidence,
        Ineligible,
    }

    public enum TitleLookupState
    {
        Known,
        Unknown,
    }
}
