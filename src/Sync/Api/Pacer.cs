/*
 * Works out the earliest moment each request class may be sent, using the answers passed to
 * Observe, and keeps all of its state under one lock. Each answer can set today's balances of
 * write items and full reads, block a class until the next UTC midnight, or push back a deadline
 * shared by every class, with up to 25% random jitter added. NotBefore combines the shared
 * deadline with a class's own block. NotBeforeForItems also checks whether today's known item
 * balance can cover a write of a given size.
 */
using System;

namespace IxviTix.Sync.Api;

/// <summary>
/// Tracks the earliest time each request class may be sent, from the rate and quota
/// headers of past answers. Daily balances expire at the next UTC midnight.
/// </summary>
public sealed class Pacer
{
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Expected to return values in [0, 1); it only scales the jitter.
    /// </summary>
    private readonly Func<double> _random;
    private readonly object _gate = new();
    private long? _itemsBalance;
    private int? _fullReadsBalance;
    /// <summary>
    /// A value of MinValue means no wait. The requests deadline applies to every class, and the
    /// other two apply only to full reads and to writes.
    /// </summary>
    private DateTimeOffset _requestsNotBefore = DateTimeOffset.MinValue;
    private DateTimeOffset _fullReadsNotBefore = DateTimeOffset.MinValue;
    private DateTimeOffset _itemsNotBefore = DateTimeOffset.MinValue;
    private DateTimeOffset _itemsBalanceExpires = DateTimeOffset.MinValue;
    private DateTimeOffset _fullReadsBalanceExpires = DateTimeOffset.MinValue;

    public Pacer(Func<DateTimeOffset>? now = null, Func<double>? random = null)
    {
        _now = now ?? (() => DateTimeOffset.UtcNow);
        Random rng = new();
        _random = random ?? (() =>
        {
            // Random is not safe for concurrent use, so the default source locks its own instance.
            lock (rng)
            {
                return rng.NextDouble();
            }
        });
    }

    /// <summary>The items balance last reported today, or null when none is known.</summary>
    public long? ItemsRemaining
    {
        get
        {
            lock (_gate)
            {
                // Once the next UTC midnight passes, the stored balance is still held but reads as
                // null.
                return _now() < _itemsBalanceExpires ? _itemsBalance : null;
            }
        }
    }

    /// <summary>The full-reads balance last reported today, or null when none is known.</summary>
    public int? FullReadsRemaining
    {
        get
        {
            lock (_gate)
            {
                return _now() < _fullReadsBalanceExpires ? _fullReadsBalance : null;
            }
        }
    }

    private void SetItems(long value, DateTimeOffset now)
    {
        _itemsBalance = value;
        _itemsBalanceExpires = NextUtcDay(now);
    }

    private void SetFullReads(int value, DateTimeOffset now)
    {
        _fullReadsBalance = value;
        _fullReadsBalanceExpires = NextUtcDay(now);
    }

    public DateTimeOffset NotBefore(RequestClass cls)
    {
        lock (_gate)
        {
            DateTimeOffset earliest = _requestsNotBefore;
            if (cls == RequestClass.FullRead && _fullReadsNotBefore > earliest) earliest = _fullReadsNotBefore;
            if (cls == RequestClass.Write && _itemsNotBefore > earliest) earliest = _itemsNotBefore;
            return earliest;
        }
    }

    /// <summary>The earliest time a write of <paramref name="items"/> items may be sent:
    /// past the end of the day when today's known balance cannot cover it.</summary>
    public DateTimeOffset NotBeforeForItems(long items)
    {
        DateTimeOffset earliest = NotBefore(RequestClass.Write);
        lock (_gate)
        {
            // Suppose the balance is 10. A write of 25 items waits until the balance expires, or
            // until the later shared deadline; a write of 10 passes, because it does not exceed
            // the balance.
            if (_itemsBalance is long balance && _now() < _itemsBalanceExpires && items > balance)
                return Max(_itemsBalanceExpires, earliest);
        }
        return earliest;
    }

    public void Observe(RequestClass cls, ApiAnswer answer)
    {
        // The clock is read once, so the balance expiry and the jittered deadline both rest on the
        // same instant.
        DateTimeOffset now = _now();
        lock (_gate)
        {
            RateHeaders headers = answer.Headers;
            if (cls == RequestClass.Write && headers.ItemsRemaining is long itemsLeft)
            {
                SetItems(itemsLeft, now);
                // A zero or negative balance blocks writes until the next UTC midnight. Max keeps
                // any block that was already set later.
                if (itemsLeft <= 0) _itemsNotBefore = Max(_itemsNotBefore, NextUtcDay(now));
            }
            if (cls == RequestClass.FullRead && headers.FullReadsRemaining is int readsLeft)
            {
                SetFullReads(readsLeft, now);
                if (readsLeft <= 0) _fullReadsNotBefore = Max(_fullReadsNotBefore, NextUtcDay(now));
            }

            // A quota refusal returns early and never moves the shared deadline. The full_reads
            // policy blocks full reads whatever class was sent; any other policy acts only on a
            // write.
            if (answer.Status == 429 && answer.ErrorCode == "quota_exceeded")
            {
                if (headers.Policy == "full_reads")
                {
                    SetFullReads(0, now);
                    _fullReadsNotBefore = Max(_fullReadsNotBefore, NextUtcDay(now));
                }
                else if (cls == RequestClass.Write)
                {
                    // When some items are still left, only the balance is recorded, so
                    // NotBeforeForItems defers just the writes larger than it.
                    if (headers.ItemsRemaining is long quotaLeft && quotaLeft > 0)
                    {
                        SetItems(quotaLeft, now);
                    }
                    else
                    {
                        SetItems(0, now);
                        _itemsNotBefore = Max(_itemsNotBefore, NextUtcDay(now));
                    }
                }
                return;
            }

            TimeSpan? wait = null;
            if (answer.Status == 429 || answer.Status == 503 || (answer.Status == 409 && answer.Kind == AnswerKind.Retryable))
            {
                // Retry-After comes first, then the reset seconds, then 5 seconds. With
                // Retry-After at 8 s and a random value of 0.5, the wait is 8000 × 1.125 = 9000
                // ms.
                wait = headers.RetryAfter
                    ?? (headers.ResetSeconds is int reset ? TimeSpan.FromSeconds(reset) : TimeSpan.FromSeconds(5));
            }
            else if (headers.Remaining is int remaining && remaining <= 0 && headers.ResetSeconds is int resetAfter)
            {
                wait = TimeSpan.FromSeconds(resetAfter);
            }

            if (wait is TimeSpan delay)
            {
                TimeSpan jittered = TimeSpan.FromMilliseconds(delay.TotalMilliseconds * (1 + 0.25 * _random()));
                // Max stops a shorter wait from pulling an earlier deadline forward.
                _requestsNotBefore = Max(_requestsNotBefore, now + jittered);
            }
        }
    }

    private static DateTimeOffset NextUtcDay(DateTimeOffset now)
    {
        // Local 01:30 at +02:00 is 23:30 UTC on the previous day, so the result is 00:00 UTC,
        // which is 02:00 local.
        DateTimeOffset utc = now.ToUniversalTime();
        return new DateTimeOffset(utc.Year, utc.Month, utc.Day, 0, 0, 0, TimeSpan.Zero).AddDays(1);
    }

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;
}
