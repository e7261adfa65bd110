/*
 * Sends each WriteLine to every wrapped writer in order and flushes each one at once. Disposing
 * this writer disposes all of them.
 */
using System.Text;

namespace TorraZo.App.Host;

sealed class CompositeTextWriter(params TextWriter[] writers) : TextWriter
{
    private readonly IReadOnlyList<TextWriter> _writers = writers;

    public override Encoding Encoding => Encoding.UTF8;

    public override void WriteLine(string? value)
    {
        foreach (var writer in _writers)
        {
            writer.WriteLine(value);
            // Each sink is flushed before the next writer runs, so earlier sinks keep their text
            // even if a later writer throws.
            writer.Flush();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            foreach (var writer in _writers)
            {
                writer.Dispose();
            }
        }

        base.Dispose(disposing);
    }
}
