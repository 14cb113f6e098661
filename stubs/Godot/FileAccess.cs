// Part of the engine stand-in: files and folders under res:// (the repo) and user:// (a folder the
// host chooses), on the real file system.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Godot;

public partial class FileAccess : RefCounted, IDisposable
{
	[Flags]
	public enum ModeFlags : long
	{
		Read = 1,
		Write = 2,
		ReadWrite = 3,
		WriteRead = 7,
	}

	private static Error _openError;
	private FileStream _stream;

	public static Error GetOpenError() => _openError;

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
			_openError = Error.Ok;
			return new FileAccess { _stream = stream };
		}
		catch (FileNotFoundException)
		{
			_openError = Error.FileNotFound;
		}
		catch (DirectoryNotFoundException)
		{
			_openError = Error.FileBadPath;
		}
		catch (IOException)
		{
			_openError = Error.FileCantOpen;
		}
		catch (UnauthorizedAccessException)
		{
			_openError = Error.FileNoPermission;
		}
		return null;
	}

	public static string GetFileAsString(string path) => FileExists(path) ? File.ReadAllText(ProjectSettings.GlobalizePath(path)) : "";
	public static byte[] GetFileAsBytes(string path) => FileExists(path) ? File.ReadAllBytes(ProjectSettings.GlobalizePath(path)) : System.Array.Empty<byte>();

	public bool IsOpen() => _stream != null;
	public ulong GetLength() => (ulong)_stream.Length;
	public ulong GetPosition() => (ulong)_stream.Position;
	public void Seek(ulong position) => _stream.Position = (long)position;
	public bool EofReached() => _stream.Position >= _stream.Length;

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

	public byte[] GetBuffer(long length)
	{
		var bytes = new byte[Math.Min(length, _stream.Length - _stream.Position)];
		_stream.ReadExactly(bytes);
		return bytes;
	}

	public bool StoreString(string text)
	{
		var bytes = Encoding.UTF8.GetBytes(text);
		_stream.Write(bytes);
		return true;
	}

	public bool StoreLine(string line) => StoreString(line + "\n");

	public bool StoreBuffer(byte[] buffer)
	{
		_stream.Write(buffer);
		return true;
	}

	public void Flush() => _stream.Flush();

	public void Close()
	{
		_stream?.Dispose();
		_stream = null;
	}

	~FileAccess()
	{
		_stream?.Dispose();
	}

	/// <summary>Closes the file; `using` reaches this (the class implements IDisposable itself), as freeing the engine's file object closes it.</summary>
	public new void Dispose()
	{
		Close();
		base.Dispose();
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

	public static Error CopyAbsolute(string from, string to, int chmodFlags = -1)
	{
		var source = ProjectSettings.GlobalizePath(from);
		if (!File.Exists(source))
			return Error.FileNotFound;
		File.Copy(source, ProjectSettings.GlobalizePath(to), true);
		return Error.Ok;
	}

	public static Error RenameAbsolute(string from, string to)
	{
		var source = ProjectSettings.GlobalizePath(from);
		var target = ProjectSettings.GlobalizePath(to);
		if (File.Exists(source))
			File.Move(source, target, true);
		else if (Directory.Exists(source))
			Directory.Move(source, target);
		else
			return Error.FileNotFound;
		return Error.Ok;
	}

	public static string[] GetFilesAt(string path) => Directory.Exists(ProjectSettings.GlobalizePath(path))
		? Directory.GetFiles(ProjectSettings.GlobalizePath(path)).Select(Path.GetFileName).Order().ToArray()
		: System.Array.Empty<string>();

	public static string[] GetDirectoriesAt(string path) => Directory.Exists(ProjectSettings.GlobalizePath(path))
		? Directory.GetDirectories(ProjectSettings.GlobalizePath(path)).Select(Path.GetFileName).Order().ToArray()
		: System.Array.Empty<string>();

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
	public void ListDirEnd() => _listing = null;
	public string[] GetFiles() => Directory.GetFiles(_path).Select(Path.GetFileName).Order().ToArray();
	public string[] GetDirectories() => Directory.GetDirectories(_path).Select(Path.GetFileName).Order().ToArray();
	public bool FileExists(string path) => File.Exists(Path.Combine(_path, path));
	public bool DirExists(string path) => Directory.Exists(Path.Combine(_path, path));
	public Error MakeDir(string path) => MakeDirAbsolute(Path.Combine(_path, path));
	public Error Remove(string path) => RemoveAbsolute(Path.Combine(_path, path));
}
