namespace ZaltaRel.Core;

using System;
using System.Linq;

public sealed class LateBoundInputSource : IDriverInputSource
{
    /// <summary>
    /// With no inner source, an idle frame is returned.
    /// </summary>
    public IDriverInputSource? Inner { get; set; }
    public DriverInputFrame Read() => Inner?.Read() ?? DriverInputFrame.Idle;
}

public sealed class ScriptedInputSource : IDriverInputSource
{
    public DriverInputFrame Frame { get; set; }
    public ScriptedInputSource(DriverInputFrame frame = default) { Frame = frame; }
    public DriverInputFrame Read() => Frame;
}

/// <summary>
/// Remote controller command source. Pure core type: the transport pushes
/// button states in, the controller pulls a frame each tick. Each new press
/// produces exactly ONE fire pulse, however the controller's packets are
/// spaced against the game loop.
/// </summary>
public sealed class RemoteCommandInput : IDriverInputSource
{
    private byte _lastCount;
    private bool _hasCount;
    private int _pending;
    private bool _pulse;

    public bool LookBack { get; private set; }

    /// <summary>
    /// The controller sends a press counter, not a button state: a short press
    /// released before the next packet is not lost, and a held button counts
    /// once. At most 8 presses are kept waiting.
    /// </summary>
    public void Receive(byte firePresses, bool lookBack)
    {
        LookBack = lookBack;
        // The byte subtraction wraps, so a counter going from 255 to 0 still counts as one press.
        // The first packet only sets the baseline and fires nothing.
        if (_hasCount) _pending = Math.Min(_pending + (byte)(firePresses - _lastCount), 8);
        _lastCount = firePresses;
        _hasCount = true;
    }

    public DriverInputFrame Read()
    {
        var fire = false;
        // A fire frame is always followed by a frame without fire, so queued presses reach the
        // controller as separate presses.
        if (_pulse)
        {
            _pulse = false;
        }
        else if (_pending > 0)
        {
            _pending--;
            _pulse = fire = true;
        }
        // This source only carries fire and look-back. Steer, throttle and brake stay at zero.
        return new DriverInputFrame(0, 0, 0, false, fire, LookBack);
    }
}

public sealed class FirePressCounter
{
    private bool _held;

    public byte Count { get; private set; }

    public void Sample(bool fire)
    {
        // Only a press after a release is counted. Count wraps after 255, which Receive's byte
        // subtraction expects.
        if (fire && !_held) Count++;
        _held = fire;
    }
}

/// <summary>
/// Reading and normalising the friend codes a player types or pastes.
/// </summary>
public static class FriendCodes
{
    public const string Alphabet = "ABCDEFGHJKMNPQRTUVWXYZ0123456789";

    /// <summary>
    /// Accepts a pasted link holding a code token, a 4-4 code inside some text,
    /// or a short bare code. The link token is tried first, then the first
    /// valid 4-4 group.
    /// </summary>
    public static string? Extract(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var upper = text.ToUpperInvariant();

        var codeAt = upper.IndexOf("CODE=", StringComparison.Ordinal);
        if (codeAt >= 0)
        {
            var tail = upper[(codeAt + "CODE=".Length)..];
            // The token runs to the first character that is not a letter, a digit or a dash, so
            // trailing link parameters are dropped.
            var token = new string(tail.TakeWhile(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '-').ToArray());
            var normalized = Normalize(token);
            if (normalized is not null) return normalized;
        }

        foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(
            upper, @"(?<![A-Z0-9])([A-Z0-9]{4})[- ]([A-Z0-9]{4})(?![A-Z0-9])"))
        {
            var candidate = Normalize(match.Groups[1].Value + match.Groups[2].Value);
            if (candidate is not null) return candidate;
        }

        // Longer free text that held no code is not read as a bare code.
        if (text.Trim().Length > 12) return null;
        return Normalize(text);
    }

    public static string? Normalize(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var upper = text.ToUpperInvariant();
        var bare = new string(upper.Where(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9').ToArray());
        // Exactly eight letters and digits must remain once separators are removed.
        if (bare.Length != 8) return null;

        var head = new System.Text.StringBuilder();
        foreach (var c in bare[..4])
        {
            // The first four characters must end up as letters, so digits that look like letters
            // are read as those letters.
            var mapped = c switch
            {
                '0' => 'O',
                '1' => 'I',
                '5' => 'S',
                '2' => 'Z',
                '8' => 'B',
                _ => c,
            };
            if (mapped is < 'A' or > 'Z') return null;
            head.Append(mapped);
        }

        var tail = new System.Text.StringBuilder();
        foreach (var c in bare[4..])
        {
            var mapped = c switch
            {
                'O' => '0',
                'I' or 'L' => '1',
                'S' => '5',
                _ => c,
            };
            if (Alphabet.IndexOf(mapped) < 0) return null;
            tail.Append(mapped);
        }

        // The result is always in the form XXXX-XXXX.
        return $"{head}-{tail}";
    }
}
