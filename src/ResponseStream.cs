/*
 * Wraps an HTTP response body as a read-only stream that checks a validity predicate before and
 * after every Read. As soon as the check fails, it disposes itself and the response and throws an
 * IOException. Seeking, length and position go straight to the inner stream, while writing and
 * SetLength are refused. Disposing the wrapper also releases the inner stream and, if one was
 * given, the HttpResponseMessage.
 */
using System;
using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Net.Http;
using System.Web.Script.Serialization;

internal sealed class ResponseStream : Stream
{
    private readonly Stream inner;
    private readonly HttpResponseMessage response;
    private readonly Func<bool> current;
    /// <summary>
    /// Without a predicate the stream always counts as current, so it acts as a plain pass-through.
    /// </summary>
    internal ResponseStream(Stream s, HttpResponseMessage r, Func<bool> valid = null) { inner = s; response = r; current = valid ?? delegate { return true; }; }
    /// <summary>
    /// Disposes before throwing, so a reader that catches the exception is left holding a released
    /// stream and connection.
    /// </summary>
    private void CheckCurrent() { if (!current()) { Dispose(); throw new IOException("The GALDETRO session changed while loading this response."); } }
    public override bool CanRead { get { return inner.CanRead; } }
    public override bool CanSeek { get { return inner.CanSeek; } }
    public override bool CanWrite { get { return false; } }
    public override long Length { get { return inner.Length; } }
    public override long Position { get { return inner.Position; } set { inner.Position = value; } }
    public override int Read(byte[] b, int o, int c)
    {
        CheckCurrent();
        int read = inner.Read(b, o, c);
        // The second check discards a read that finished after the state changed. The caller gets
        // the exception instead of a byte count, even though the buffer may already hold data.
        CheckCurrent();
        return read;
    }
    public override void Flush() { }
    public override long Seek(long o, SeekOrigin s) { return inner.Seek(o, s); }
    public override void SetLength(long v) { throw new NotSupportedException(); }
    public override void Write(byte[] b, int o, int c) { throw new NotSupportedException(); }
    /// <summary>
    /// The response is optional and is disposed only when one was supplied.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { inner.Dispose(); if (response != null) { response.Dispose(); } } base.Dispose(disposing); }
}
