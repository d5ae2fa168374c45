/*
 * Turns each received raw line into a parsed message and routes it. Every line first raises the
 * raw-line event; numeric commands also raise a numeric event. Non-BATCH lines carrying a batch
 * tag are buffered into their open batch or dropped, and never dispatched here. All other lines go
 * to the shared dispatcher, which DispatchMessage also feeds for historical messages.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace TorreTia.Core;

public sealed partial class IrcClient : IAsyncDisposable
{
    private void OnLineReceived(string line)
    {
        RawLine?.Invoke(new RawLineEventArgs { Line = line, Outgoing = false });

        IrcMessage msg;
        try
        {
            msg = IrcMessage.Parse(line);
        }
        catch (Exception ex)
        {
            // An unparseable line is reported and dropped, after the raw-line event has already
            // fired.
            Error?.Invoke(new ClientErrorEventArgs { Message = $"Failed to parse line: {line}", Exception = ex });
            return;
        }

        var isEndOfMotd = false;
        if (int.TryParse(msg.Command, out var num))
        {
            Numeric?.Invoke(new NumericEventArgs { Numeric = num, Message = msg });
            // The return value becomes the end-of-MOTD flag passed to dispatch.
            isEndOfMotd = TrySurfaceServerInfoQueryNumeric(num, msg);
        }

        if (msg.Command != "BATCH" && msg.Tags.TryGetValue("batch", out var bref))
        {
            if (_discardedBatchRefs.Contains(bref))
            {
                return;
            }

            // This drops any batch reference that has no open batch.
            if (_batchDiscardOverflowFailClosed && !_openBatches.ContainsKey(bref))
            {
                return;
            }

            if (_openBatches.TryGetValue(bref, out var open))
            {
                // A line is kept only while both the per-batch and the overall buffer caps have
                // room; otherwise it is counted as dropped.
                if (open.Lines.Count < MaxBufferedLinesPerBatch
                    && _bufferedBatchLineCount < MaxBufferedBatchLinesTotal)
                {
                    open.Lines.Add(msg);
                    _bufferedBatchLineCount++;
                }
                else
                {
                    open.DroppedLines++;
                }

                return;
            }

            // A batch reference that is neither discarded nor open is dropped as well.
            return;
        }

        DispatchMessageCore(msg, false, isEndOfMotd);
    }

    private void DispatchMessage(IrcMessage msg, bool isHistorical)
    {
        DispatchMessageCore(msg, isHistorical, false);
    }
}
