/*
 * Shares a fixed-size named memory map with other processes, writing a versioned block of avatar
 * and camera vectors, identity strings and a context, and reading the avatar position back.
 * Connect opens or creates the map and, by default, writes the static strings once.
 * PublishPosition then rewrites the version, a tick and the vectors on each call, while
 * TryReadPosition reads the three avatar floats. An exception in any of these steps disposes the
 * map, so IsConnected turns false and Connect must be called again.
 */
using System.IO.MemoryMappedFiles;
using System.Text;

namespace IsleCompanion.Services;

public readonly record struct MumblePosition(float X, float Y, float Z);

public sealed class MumbleLinkService : IDisposable
{
    private const string MapName = "MumbleLink";
    private const long MapSize = 5460;
    private const long VersionOffset = 0;
    private const long TickOffset = 4;
    /// <summary>
    /// Each vector slot holds three 4-byte floats, 12 bytes, so position, front and top sit 12
    /// bytes apart; the name at 44 holds 256 UTF-16 characters, 512 bytes, ending at 556.
    /// </summary>
    private const long AvatarPositionOffset = 8;
    private const long AvatarFrontOffset = 20;
    private const long AvatarTopOffset = 32;
    private const long NameOffset = 44;
    private const long CameraPositionOffset = 556;
    private const long CameraFrontOffset = 568;
    private const long CameraTopOffset = 580;
    private const long IdentityOffset = 592;
    private const long ContextLengthOffset = 1104;
    private const long ContextOffset = 1108;
    private const long DescriptionOffset = 1364;

    private MemoryMappedFile? _mappedFile;
    private MemoryMappedViewAccessor? _accessor;
    private uint _tick;

    public bool IsConnected => _accessor != null;

    public bool Connect(bool initializeForPublishing = true)
    {
        // Releasing earlier handles first lets Connect be called again to reconnect without
        // keeping the previous map open.
        Dispose();

        // Named memory maps are only supported on Windows, so other systems report no connection.
        if (!OperatingSystem.IsWindows())
            return false;

        try
        {
            _mappedFile = MemoryMappedFile.CreateOrOpen(
                MapName,
                MapSize,
                MemoryMappedFileAccess.ReadWrite);
            _accessor = _mappedFile.CreateViewAccessor(0, MapSize, MemoryMappedFileAccess.ReadWrite);

            if (initializeForPublishing)
                InitializeLink();

            return true;
        }
        catch
        {
            Dispose();
            return false;
        }
    }

    public bool TryReadPosition(out MumblePosition position)
    {
        position = default;
        if (_accessor == null)
            return false;

        try
        {
            var x = _accessor.ReadSingle(AvatarPositionOffset);
            var y = _accessor.ReadSingle(AvatarPositionOffset + 4);
            var z = _accessor.ReadSingle(AvatarPositionOffset + 8);

            // NaN or infinite components are rejected and leave position at its default.
            if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z))
                return false;

            position = new MumblePosition(x, y, z);
            return true;
        }
        catch
        {
            Dispose();
            return false;
        }
    }

    public bool PublishPosition(float x, float y, float z)
    {
        if (_accessor == null)
            return false;

        try
        {
            // The tick changes on every publish, so each write carries a distinct counter value.
            _tick++;
            _accessor.Write(VersionOffset, 2U);
            _accessor.Write(TickOffset, _tick);
            WriteVector(AvatarPositionOffset, x, y, z);
            WriteVector(CameraPositionOffset, x, y, z);
            // Front and top are fixed unit vectors for both avatar and camera, so only the
            // position varies between calls.
            WriteVector(AvatarFrontOffset, 0, 0, 1);
            WriteVector(CameraFrontOffset, 0, 0, 1);
            WriteVector(AvatarTopOffset, 0, 1, 0);
            WriteVector(CameraTopOffset, 0, 1, 0);
            return true;
        }
        catch
        {
            Dispose();
            return false;
        }
    }

    private void InitializeLink()
    {
        if (_accessor == null)
            return;

        _accessor.Write(VersionOffset, 2U);
        WriteUnicodeString(NameOffset, "Evolution Companion", 256);
        WriteUnicodeString(IdentityOffset, Environment.UserName, 256);
        WriteUnicodeString(
            DescriptionOffset,
            "Evolution Companion positional audio link.",
            2048);

        var context = Encoding.UTF8.GetBytes("evolution-companion-development-server");
        // The length and the bytes are both capped at 256, so a longer context is cut instead of
        // running into the description slot at 1364, which is 1108 plus 256.
        var cappedLength = Math.Min(context.Length, 256);
        _accessor.Write(ContextLengthOffset, (uint)cappedLength);
        _accessor.WriteArray(ContextOffset, context, 0, cappedLength);
    }

    private void WriteVector(long offset, float x, float y, float z)
    {
        if (_accessor == null)
            return;

        _accessor.Write(offset, x);
        _accessor.Write(offset + 4, y);
        _accessor.Write(offset + 8, z);
    }

    private void WriteUnicodeString(long offset, string value, int maximumCharacters)
    {
        if (_accessor == null)
            return;

        // With maximumCharacters 256, a 300-character value keeps 255 characters plus the null,
        // 512 bytes; a 10-character value becomes 11 characters, 22 bytes.
        var trimmed = value.Length < maximumCharacters
            ? value
            : value[..(maximumCharacters - 1)];
        var data = Encoding.Unicode.GetBytes(trimmed + '\0');
        var maximumBytes = maximumCharacters * 2;
        var cappedLength = Math.Min(data.Length, maximumBytes);
        _accessor.WriteArray(offset, data, 0, cappedLength);
    }

    public void Dispose()
    {
        _accessor?.Dispose();
        _mappedFile?.Dispose();
        // Nulling the fields makes a second Dispose do nothing and makes IsConnected false.
        _accessor = null;
        _mappedFile = null;
    }
}
