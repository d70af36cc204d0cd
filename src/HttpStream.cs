using System;
using System.Net.Sockets;
using System.Net;
using System.IO;

namespace MailMill {
  /// <summary>
  /// Interface to HTTP
  /// </summary>
  internal class HttpStream : IDisposable {
    private Uri         uri;
    private WebResponse response;

    #region Construction and Destruction
    /// <summary>
    /// Initializes a new instance of the <see cref="HttpStream"/> class.
    /// </summary>
    /// <param name="uri">The URI.</param>
    public HttpStream(string uri) {
      if (uri == null)
        throw new ArgumentNullException("uri");
      // Relative URIs are accepted here.
      if (!Uri.TryCreate(uri, UriKind.RelativeOrAbsolute, out this.uri))
        throw new ArgumentException("uri");
    }
    #endregion

    /// <summary>
    /// Gets the stream.
    /// </summary>
    public Stream GetStream() {
      return GetStream(-1);
    }

    /// <summary>
    /// Gets the stream.
    /// </summary>
    /// <param name="timeOut">The time out.</param>
    public Stream GetStream(int timeOut) {
      return GetStream(timeOut, null, null, null);
    }

    /// <summary>
    /// Gets the stream.
    /// </summary>
    /// <param name="timeOut">The time out.</param>
    /// <param name="user">The user.</param>
    /// <param name="password">The password.</param>
    /// <param name="domain">The domain.</param>
    public Stream GetStream(int timeOut, string user, string password, string domain) {
      try {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
        // -1 means the request never times out.
        request.Timeout = timeOut;
        response = request.GetResponse();
        return response.GetResponseStream();
      } catch (WebException ex) {
        // A retry with credentials happens only when a user is given and the server asks for plain
        // NTLM.
        if (!string.IsNullOrEmpty(user) && ex.Status == WebExceptionStatus.ProtocolError &&
            ex.Response.Headers["WWW-Authenticate"] == "NTLM") {
          NetworkCredential credential = new NetworkCredential(user, password, domain);
          CredentialCache cache = new CredentialCache();
          cache.Add(uri, "NTLM", credential);
          HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
          request.Credentials = cache;
          request.Timeout = timeOut;
          response = request.GetResponse();
          return response.GetResponseStream();
        }

        throw;
      }
    }

    #region IDisposable Members

    public void Dispose() {
      // Closing the response also releases the stream handed out by GetStream.
      if (response != null)
        response.Close();
    }

    #endregion
  }
} // namespace MailMill
