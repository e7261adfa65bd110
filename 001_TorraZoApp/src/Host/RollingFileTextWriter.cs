/*
 * Appends lines to a log file and rolls it into numbered archives once it reaches a size limit.
 * Every WriteLine writes, flushes and then checks the stream length under a single lock, so
 * rotation never runs while another write is in progress. Rotation is best effort. If archive
 * moves fail, the writer reopens the same path and records the failure there.
 */
using System.IO;
using System.Text;

namespace TorraZo.App.Host;

sealed class RollingFileTextWriter : TextWriter
{
    private readonly string _path;
    private readonly long _maxBytes;
    private readonly int _retainedFiles;
    private StreamWriter _writer;
    /// <summary>
    /// This lock serializes WriteLine, Rotate and Dispose, because Rotate replaces _writer.
    /// </summary>
    private readonly object _lock = new();

    public RollingFileTextWriter(string path, long maxBytes = 10 * 1024 * 1024, int retainedFiles = 3)
    {
        _path = path;
        _maxBytes = maxBytes;
        _retainedFiles = retainedFiles;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        _writer = OpenWriter();
    }

    public override Encoding Encoding => Encoding.UTF8;

    public override void WriteLine(string? value)
    {
        lock (_lock)
        {
            _writer.WriteLine(value);
            _writer.Flush();
            // The size is checked after writing, so a file can pass _maxBytes by up to one line
            // before it rotates.
            if (_writer.BaseStream.Length >= _maxBytes)
            {
                Rotate();
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            lock (_lock)
            {
                _writer.Dispose();
            }
        }

        base.Dispose(disposing);
    }

    private StreamWriter OpenWriter() =>
        new(new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Delete), Encoding.UTF8)
        {
            AutoFlush = true
        };

    // Best effort: never let a locked or missing log/archive file tear the host down.
    private void Rotate()
    {
        // The handle is closed first, so the live file can be moved.
        _writer.Dispose();
        string? rotationFailure = null;
        try
        {
            // With _retainedFiles = 3, path.3 is deleted, path.2 becomes path.3, path.1 becomes
            // path.2, and then the live file becomes path.1.
            var oldest = $"{_path}.{_retainedFiles}";
            if (File.Exists(oldest))
            {
                File.Delete(oldest);
            }

            // The loop runs from high to low so each archive moves before its target slot is
            // reused.
            for (var index = _retainedFiles - 1; index >= 1; index--)
            {
                var source = $"{_path}.{index}";
                var destination = $"{_path}.{index + 1}";
                if (File.Exists(source))
                {
                    File.Move(source, destination, overwrite: true);
                }
            }

            if (File.Exists(_path))
            {
                File.Move(_path, _path + ".1", overwrite: true);
            }
        }
        catch (IOException ex)
        {
            rotationFailure = ex.Message;
        }
        catch (UnauthorizedAccessException ex)
        {
            rotationFailure = ex.Message;
        }

        // A new writer is opened whether or not rotation worked. After a failure it appends to the
        // file that was not moved.
        _writer = OpenWriter();
        if (rotationFailure is not null)
        {
            try
            {
                _writer.WriteLine("[log-rotation-skipped] " + rotationFailure);
                _writer.Flush();
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
