// Part of the engine stand-in: files and folders under res:// (the repo) and user:// (a folder the
// host chooses), on the real file system.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Godot;

public partial class FileAccess : RefCounted
{
	[Flags]
	public enum ModeFlags : long
	{
		Read = 1,
		Write = 2,
		ReadWrite = 3,
		WriteRead = 7,
	}

	private FileStream _stream;

	public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

	public static FileAccess Open(string path, ModeFlags flags)
	{
		var full = ProjectSettings.GlobalizePath(path);
		try
		{
			var stream = flags switch
			{
				ModeFlags.Read => new FileStream(full, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite),
				ModeFlags.Write => new FileStream(full, FileMode.Create, System.IO.FileAccess.Write, FileShare.Read),
				ModeFlags.ReadWrite => new FileStream(full, FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.Read),
				_ => new FileStream(full, FileMode.Create, System.IO.FileAccess.ReadWrite, FileShare.Read),
			};
			return new FileAccess { _stream = stream };
		}
		catch (IOException)
		{
		}
		catch (UnauthorizedAccessException)
		{
		}
		return null;
	}

	public ulong GetLength() => (ulong)_stream.Length;
	public ulong GetPosition() => (ulong)_stream.Position;

	public string GetAsText(bool skipCr = false)
	{
		_stream.Position = 0;
		var text = ReadAll();
		return skipCr ? text.Replace("\r", "") : text;
	}

	private string ReadAll()
	{
		var bytes = new byte[_stream.Length - _stream.Position];
		_stream.ReadExactly(bytes);
		var text = Encoding.UTF8.GetString(bytes);
		return text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
	}

	public string GetLine()
	{
		var bytes = new List<byte>();
		int b;
		while ((b = _stream.ReadByte()) >= 0 && b != '\n')
			bytes.Add((byte)b);
		return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r').TrimStart('\uFEFF');
	}

	/// <summary>
	/// Always returns true here; a failed write throws from the stream instead. In Godot a failed
	/// store returns false.
	/// </summary>
	public bool StoreString(string text)
	{
		var bytes = Encoding.UTF8.GetBytes(text);
		_stream.Write(bytes);
		return true;
	}

	public bool StoreLine(string line) => StoreString(line + "\n");

	public void Close()
	{
		_stream?.Dispose();
		_stream = null;
	}

	~FileAccess()
	{
		_stream?.Dispose();
	}

	protected override void Dispose(bool disposing)
	{
		Close();
		base.Dispose(disposing);
	}
}

public partial class DirAccess : RefCounted
{
	private string _path;
	private List<(string name, bool dir)> _listing;
	private int _next;
	private bool _currentIsDir;

	public static DirAccess Open(string path)
	{
		var full = ProjectSettings.GlobalizePath(path);
		return Directory.Exists(full) ? new DirAccess { _path = full } : null;
	}

	public static bool DirExistsAbsolute(string path) => Directory.Exists(ProjectSettings.GlobalizePath(path));

	/// <summary>
	/// A folder that already exists gives Ok here, where Godot returns AlreadyExists.
	/// </summary>
	public static Error MakeDirAbsolute(string path)
	{
		var full = ProjectSettings.GlobalizePath(path);
		if (!Directory.Exists(Path.GetDirectoryName(full.TrimEnd('/'))))
			return Error.CantCreate;
		Directory.CreateDirectory(full);
		return Error.Ok;
	}

	public static Error MakeDirRecursiveAbsolute(string path)
	{
		Directory.CreateDirectory(ProjectSettings.GlobalizePath(path));
		return Error.Ok;
	}

	public static Error RemoveAbsolute(string path)
	{
		var full = ProjectSettings.GlobalizePath(path);
		if (File.Exists(full))
			File.Delete(full);
		else if (Directory.Exists(full) && !Directory.EnumerateFileSystemEntries(full).Any())
			Directory.Delete(full);
		else
			return Error.Failed;
		return Error.Ok;
	}

	/// <summary>
	/// chmodFlags is ignored here; Godot uses it to set the copy's permissions.
	/// </summary>
	public static Error CopyAbsolute(string from, string to, int chmodFlags = -1)
	{
		var source = ProjectSettings.GlobalizePath(from);
		if (!File.Exists(source))
			return Error.FileNotFound;
		File.Copy(source, ProjectSettings.GlobalizePath(to), true);
		return Error.Ok;
	}

	/// <summary>
	/// Entries come sorted by ordinal name here. Godot gives them in the file system's own order.
	/// </summary>
	public Error ListDirBegin()
	{
		_listing = Directory.GetDirectories(_path).Select(d => (Path.GetFileName(d), true))
			.Concat(Directory.GetFiles(_path).Select(f => (Path.GetFileName(f), false)))
			.OrderBy(e => e.Item1, StringComparer.Ordinal).ToList();
		_next = 0;
		return Error.Ok;
	}

	public string GetNext()
	{
		if (_listing == null || _next >= _listing.Count)
			return "";
		var entry = _listing[_next++];
		_currentIsDir = entry.dir;
		return entry.name;
	}

	public bool CurrentIsDir() => _currentIsDir;
}
