using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Threading.Tasks;
using System.IO;
using System.Text;
using System.Net;
using System.Xml.Serialization;
using System.Xml;
using Dorveren.LN.WebClient.Log;

namespace Dorveren.LN.WebClient
{

  /// <summary>
  /// LNWebClient delivers a means to execute business logic on a LN server 
  /// via the HTTP transport protocol. Logic is delivered in the form of 
  /// a BDE (Business Data Exchange) which is contained in a IP, Component, Library and 
  /// a specific BDE method in the LN Object World.<br/>
  /// Access control is handled through HTTP Basic Authentication - an industry standard 
  /// mechanism to manage user identity and access.
  /// <para> The LNWebClient aims at being an interface between client applications 
  /// - such as web applications or Windows desktop applications - 
  /// and the LN suite of logical intelligence. In contrast to many other clients 
  /// it requires no LN specific middleware on the client side.
  /// </para>
  /// </summary>
  public class LNWebClient : IDisposable, IBDEProvider, IDLLProvider
  {
    private Uri m_baseURL;
    private readonly String m_applicationName;
    private HttpClient m_httpClient = null; 
    private bool m_disconnectPending;
    private string m_bearerToken;
    

    private const String DORVEREN_BDEEXCEPTION_HEADER = "X-Dorveren-BDEException";

    private static Log.ILogger Logger = LogManagerFactory.LogManager.GetLogger<LNWebClient>();

    /// <summary> 
    /// Whether a connection with the server has been established.
    /// </summary>
    public bool Connected { get; private set; }

    /// <summary> 
    /// Authentication type. There are two different authentication types 
    /// available - Basic and OAUTH2. 
    /// <para>
    /// If Basic is chosen - the user and password have to be supplied. 
    /// OAUTH2 uses a Bearer token which must be supplied separately. 
    /// </para>
    /// 
    /// </summary>
    public AuthenticationType Authentication { get; set; }

    /// <summary> 
    /// Tenant. Required mainly when authentication is done with OAUTH2.
    /// The connection will then use the tenant specific path instead of the
    /// regular connection possibility servlet/webservice, and the tenant is required to create the URL.
    /// </summary>
    internal string Tenant { get; set; }
    
    /// <summary> 
    /// The LN user name - must be supplied when using Basic authentication. 
    /// </summary>
    public string User { get; set; }

    /// <summary>
    /// The LN password - must be supplied when using Basic authentication. 
    /// </summary>
    public string Password { get; set; }

    /// <summary> 
    /// Bearer token - must be supplied if OAUTH2 is used. A Bearer token is a "ticket" 
    /// supplied to resources that manage access control, normally issued by a so called 
    /// authorization server. 
    /// </summary>
    public string BearerToken 
    { 
      get { return m_bearerToken; }
      set { 
        m_bearerToken = value;
        setBearerToken(value);
      }
    }

    /// <summary>
    /// The LN environment name. 
    /// </summary>
    public string Environment { get; set; }

    /// <summary> 
    /// The LN company code. This is optional, the current company code is then used. 
    /// </summary>
    public int Company { get; set; }

    /// <summary>
    /// The command passed to the server when connecting. This is optional.
    /// </summary>
    public string Command { get; set; }

    /// <summary> 
    /// Details received from the server. Null if no connection has been established. 
    /// </summary>
    public ConnectResponse ConnectInfo { get; private set; }

    /// <summary> Constructor using a web URL as the main identifier for the target server. 
    /// <para>
    /// For a "on premise" LN servlet-based installation, the URL should specify the web server
    /// hosting the LN servlet and the application name will be the standard one.
    /// </para>
    /// <para>
    /// To access the LN Cloud, the URL should point to the cloud gateway of the tenant and the default application
    /// name shall be overridden.
    /// </para>
    /// </summary>
    /// <param name="baseurl">
    /// The base URL of the LN web client/webservice server.
    /// </param>
    /// <param name="applicationName">The application name to be used</param>
    public LNWebClient(String baseurl, String applicationName)
    {

      m_baseURL = new Uri(baseurl);
      this.m_applicationName = applicationName;
      
      // -1 means no company is set, so CreateConnectQuery leaves the company parameter out and the
      // server's current company is used.
      Company = -1;
     
    }

    internal class ProgressableStreamContent : HttpContent
    {
      private const int defaultBufferSize = 32768;
      
      private Stream m_content;
      private readonly int m_bufferSize;
      private bool m_contentConsumed;
      private IUploadMonitor m_monitor;

      public ProgressableStreamContent(Stream content, IUploadMonitor monitor)
          : this(content, defaultBufferSize, monitor)
      {
      }

      public ProgressableStreamContent(Stream content, int bufferSize, IUploadMonitor monitor)
      {
        if (content == null)
        {
          throw new ArgumentNullException("content");
        }
        if (bufferSize <= 0)
        {
          throw new ArgumentOutOfRangeException("bufferSize");
        }

        m_content = content;
        m_bufferSize = bufferSize;
        m_monitor = monitor;
      }

     /// <summary>
     /// Transfer from content (data source) to requestMessage 
     /// </summary>
     /// <param name="ostream">requestMessage</param>
     /// <param name="context">not used</param>
     /// <returns></returns>
      protected override Task SerializeToStreamAsync(Stream ostream, TransportContext context)
      {
        PrepareContent();

        // The copy runs on a pool thread with blocking Read and Write calls. Progress is reported
        // to the monitor after each buffer has been written, so Uploaded never counts bytes that
        // are still unsent.
        return Task.Run(() =>
          {
            byte[] buffer = new byte[m_bufferSize];
            long uploaded = 0;

            // The monitor must be non-null and the stream must report Length. Non-seekable streams
            // that cannot give a length fail here and in TryComputeLength.
            m_monitor.Maximum = m_content.Length;

            // Copy the content to the output stream
            using (m_content)
            {
              while (true)
              {
                int len = m_content.Read(buffer, 0, buffer.Length);
                if(len <= 0)
                {
                  return;
                }

                try
                {
                  ostream.Write(buffer, 0, len);
                }
                catch (WebException)
                {
                  return;
                }
                uploaded += len;

                m_monitor.Uploaded = uploaded;
              }
            }
          });
      } // end of SerializeToStreamAsync

      protected override bool TryComputeLength(out long length)
      {
        // Declaring the length lets HttpClient send a Content-Length header instead of chunked
        // transfer.
        length = m_content.Length;
        return true;
      }

      protected override void Dispose(bool disposing)
      {
        if (disposing)
        {
          m_content.Dispose();
        }
        base.Dispose(disposing);
      }

      private void PrepareContent()
      {
        // A retried send rewinds a seekable source to the start, and a forward-only source cannot
        // be sent twice.
        if (m_contentConsumed)
        {
          if (m_content.CanSeek)
          {
            m_content.Position = 0;                            
          }
          else
          {
            throw new InvalidOperationException("SR.net_http_content_stream_already_read");
          }
        }

        m_contentConsumed = true;
      }
   
    } // end of class ProgressableStreamContent

    /// <summary>
    /// ConnectAsync. Create a connection with the server. 
    /// It is mandatory to call this method before using any of the other available methods; otherwise an exception will be thrown. 
    /// All other methods check for an established connection.
    /// </summary>
    public async Task ConnectAsync()
    {
      Logger.Info("ConnectAsync - Enter");
            
      if (!Connected)
      {
        var httpClientHandler = new HttpClientHandler();
        m_httpClient = new HttpClient(httpClientHandler);
        // The handler and client are created fresh on every connect, because DisconnectAsync
        // disposes the previous client and sets it to null.
        m_httpClient.DefaultRequestHeaders.Add("User-Agent", "LNWebClient ("+ m_applicationName + ")");
        if (Authentication == AuthenticationType.BASIC)
        {
          checkMandatoryProperty(User, "User");
          checkMandatoryProperty(Password, "Password");
          checkMandatoryProperty(Environment, "Environment");
          setBasicAuthenticationHeader();
        }
        else if (Authentication == AuthenticationType.OAUTH2)
        {
          checkMandatoryProperty(BearerToken, "BearerToken");
          // The bearer setter only applies the header once a client exists. A token assigned
          // before connecting is therefore written onto the new client here.
          setBearerToken(m_bearerToken);
        }

        // All later requests use relative query strings such as "?method=ping", which resolve
        // against this endpoint address.
        m_httpClient.BaseAddress = getEndpointUrl();
        // Datamigration takes more than a 1000 secs, thus this is a mean timeout value (now, one hour).
        m_httpClient.Timeout = new TimeSpan(1, 0, 0);

        // Create the target URL as follows
        // http://url:port/.../servlet/webservice?method=connect&environment=<envname>&command=<command>&company=<company>
        String connectQuery = CreateConnectQuery();

        HttpResponseMessage response = await m_httpClient.GetAsync(connectQuery);
        HttpContent content = response.Content;
        
        if (response.IsSuccessStatusCode)
        {
          // The response content should be in the form of xml
          XmlSerializer xmlSerializer = new XmlSerializer(typeof(ConnectResponse));
          using (var istream = await content.ReadAsStreamAsync())
          {
            ConnectInfo = xmlSerializer.Deserialize(istream) as ConnectResponse;
            Connected = true;

            // The keep-alive ping fires at half the server's idle timeout, converted from seconds
            // to milliseconds. Integer division runs first, so a timeout of 600 gives 600 / 2 *
            // 1000 = 300000 ms, and a timeout of 1 gives 0 ms. The ping loop starts only when the
            // server reports a positive timeout.
            if (ConnectInfo.Timeout > 0)
              StartIdleTask(ConnectInfo.Timeout / 2 * 1000);
            
          }
        }
        else if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
          string message = "Authentication failed";
          ErrorResponse errorResponse = await getErrorResponseAsync(content);
          // When the body is not ErrorResponse XML, getErrorResponseAsync returns the raw text as
          // the message. That text, such as an HTML page, is then appended to the exception.
          if (errorResponse != null && errorResponse.Message.Length > 0)
            message += " (" + errorResponse.Message + ")";

          throw new SecurityException(message);

        }
        else if (response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.InternalServerError)
        {
          throw await handleErrorResponseAsync(content);
        }
        else
        {
          // Any status other than success, 401, 400 or 500 throws HttpRequestException here, and
          // the client stays not connected.
          response.EnsureSuccessStatusCode();
        }
      }
     
     
      Logger.Info("ConnectAsync - Leave");
            
    }

    private async Task<ServerException> handleErrorResponseAsync(HttpContent content)
    {
      ErrorResponse errorResponse = await getErrorResponseAsync(content);
      if (errorResponse != null)
        return new ServerException(errorResponse);

      return new ServerException("Unknown InternalServerError");
    }

    private async Task<ErrorResponse> getErrorResponseAsync(HttpContent content)
    {
      byte[] buffer = await content.ReadAsByteArrayAsync();

      // The body is buffered first, so the same bytes can be parsed as XML and, if parsing fails,
      // decoded as UTF-8 text.
      try
      {

        XmlSerializer xmlSerializer = new XmlSerializer(typeof(ErrorResponse));
        return xmlSerializer.Deserialize(new MemoryStream(buffer)) as ErrorResponse;
      }
      catch (InvalidOperationException)
      {
        // Possibly the wrong content, such as HTML
        return new ErrorResponse { Message = System.Text.Encoding.UTF8.GetString(buffer, 0, buffer.Length) };
      }


    }

    private void checkMandatoryProperty(String propertyValue, String propertyName)
    {
      // Check if the mandatory properties are assigned
      if (String.IsNullOrEmpty(propertyValue))
      {
        throw new InvalidOperationException("Missing property value for property:" + propertyName);
      }
    }

    private Uri getEndpointUrl()
    {
      string path = m_baseURL.AbsolutePath;
      // The base path is joined to the endpoint with exactly one slash. For example, "/ln" and
      // "/ln/" both become "/ln/servlet/webservice". When Tenant is set, the path becomes
      // "/ln/<tenant>/LN/webservice" instead.
      string endSlash = (path.EndsWith("/") ? "" : "/");

      if (String.IsNullOrEmpty(Tenant))
      {
        return new Uri(m_baseURL, path + endSlash + "servlet/webservice");
      }
      else
      {
        return new Uri(m_baseURL, path + endSlash + Tenant + "/LN/webservice");
      }
    }

    private String CreateConnectQuery()
    {
      StringBuilder sb = new StringBuilder();

      sb.Append("?method=connect");
      if (!String.IsNullOrEmpty(Environment))
      {
        // The LN characters set may be somewhat different from the Microsoft C# characters set.
        // Hence the environment name has to be encoded with UTF8 to ensure that all characters are passed properly to the server
        sb.Append("&environment=").Append(Uri.EscapeDataString(Environment));
      }
      // Company is an int, so it needs no escaping. Environment and Command are escaped because
      // they may contain reserved URL characters.
      if (Company != -1)
      {
        sb.Append("&company=").Append(Company);
      }
      if (!String.IsNullOrEmpty(Command))
      {
        sb.Append("&command=").Append(Uri.EscapeDataString(Command));
      }

      return sb.ToString();
    }

    /// <summary>
    ///  Disconnect
    /// </summary>
    public async Task DisconnectAsync()
    {
      Logger.Info("DisconnectAsync - Enter");

      if (Connected && !m_disconnectPending)
      {
        try
        {
          // No need to process the response, status code checking is sufficient
          m_disconnectPending = true;
          await m_httpClient.GetAsync("?method=disconnect");

        }
        catch (Exception)
        {
          // Disregarded
        }
        finally
        {
          if (m_httpClient != null)
          {
            m_httpClient.Dispose();
            m_httpClient = null;
          }
          Connected = false;
          m_disconnectPending = false;
        }
      }

      Logger.Info("DisconnectAsync - Leave");

    }


    /// <summary>
    /// Disconnects from the server if a connection is established
    /// </summary>
#pragma warning disable 1591 // Can't comment the dispose of course
    public async void Dispose()
#pragma warning restore 1591 // above
    {
      Logger.Info("Dispose - Enter");

      if(Connected)
        await DisconnectAsync();

      Logger.Info("Dispose - Leave");

    }


    /// <summary>
    /// ExecuteBDEAsync
    /// </summary>
    /// <param name="bdeName">The bdename.</param>
    /// <param name="bdeMethod">The bde method.</param>
    /// <param name="requestStream">The request stream.</param>
    public async Task<Bde.BDEResponse> ExecuteBDEAsync(String bdeName, String bdeMethod, Stream requestStream)
    {
      // The stream is rewound before logging and sending, so it must be seekable. ToPrettyXml
      // restores the position after it reads, so the full body is still posted.
      requestStream.Position = 0;
      if (Logger.IsInfoEnabled)
      {
        Logger.Info("Execute BDE:'" + bdeName + "' method:'" + bdeMethod + "'");
        Logger.Info(ToPrettyXml(requestStream));
      } 

      if (!Connected)
      {
        throw new InvalidOperationException("Not connected");
      }

      StringBuilder sb = new StringBuilder();
      sb.Append("?method=bdecall");
      // The BDE name and method go into the query unescaped, so they must already be URL-safe.
      sb.Append("&bdename=").Append(bdeName);
      sb.Append("&bdemethod=").Append(bdeMethod);

      StreamContent content = new StreamContent(requestStream);

      HttpResponseMessage response = await m_httpClient.PostAsync(sb.ToString(), content);
      HttpContent responseContent = response.Content;
      Bde.BDEResponse bdeResponse;
      if (response.IsSuccessStatusCode)
      {
        int returnValue = 0;
        if (response.Headers.Contains(DORVEREN_BDEEXCEPTION_HEADER))
        {
          IEnumerable<string> exceptionvalues = response.Headers.GetValues(DORVEREN_BDEEXCEPTION_HEADER);
          if (exceptionvalues != null)
          {
            foreach (string val in exceptionvalues)
            {
              returnValue = Convert.ToInt32(val);
              break;
            }
          }
        }

        var istream = await responseContent.ReadAsStreamAsync();
          
        if (Logger.IsInfoEnabled)
        {
          Logger.Info("Execute BDE response:'" + bdeName + "' method:'" + bdeMethod + "' returnValue:" + returnValue.ToString());
          // Logging reads the response stream. BDEResponse then receives the stream at the
          // position ToPrettyXml restores, which requires a seekable response stream.
          Logger.Info(ToPrettyXml(istream));
        }

        bdeResponse = new Bde.BDEResponse(istream, returnValue);
            
      }
      else if (response.StatusCode == HttpStatusCode.InternalServerError)
      {
        throw await handleErrorResponseAsync(responseContent);
      }
      else
      {
        response.EnsureSuccessStatusCode();
        // This is reached only if EnsureSuccessStatusCode does not throw, and non-success codes
        // make it throw. So in practice only a 500 response or an exception leaves this path.
        bdeResponse = null;
      }


      return bdeResponse;
    }

#pragma warning disable 1591
    /// <summary>
    /// Call this method to execute a DLL call. The details needed to do so are contained in
    /// the request in the requestStream. The response is contained in the returned stream.
    /// </summary>
    
    /// <returns></returns>
    public async Task<Stream> ExecuteDLLAsync(Stream requestStream)
    {
      requestStream.Position = 0;

      if (Logger.IsInfoEnabled)
      {
        Logger.Info("Execute DLL:");
        Logger.Info(ToPrettyXml(requestStream));
      } 

      if (!Connected)
      {
        throw new InvalidOperationException("Not connected");
      }

      String query = "?method=dllcall";

      StreamContent content = new StreamContent(requestStream);

      HttpResponseMessage response = await m_httpClient.PostAsync(query, content);
      HttpContent responseContent = response.Content;
      Stream _responseStream;

      if (response.IsSuccessStatusCode)
      {
        var istream = await responseContent.ReadAsStreamAsync();
        if (Logger.IsInfoEnabled)
        {
          Logger.Info("Execute DLL response:");
          Logger.Info(ToPrettyXml(istream));
        }

        _responseStream = istream;
      }
      else if (response.StatusCode == HttpStatusCode.InternalServerError)
      {
        throw await handleErrorResponseAsync(responseContent);
      }
      else
      {
        response.EnsureSuccessStatusCode();
        _responseStream = null;
      }

      return _responseStream;
    }

    /// <summary>
    /// Downloads a file from the LN server.
    /// </summary>
    /// <param name="fileName">The file name on the LN server - file must be accessible from servlet engine.</param>
    /// <param name="ostream">To write the file content to</param>
    /// <returns></returns>
    public async Task DownloadFromServerAsync(String fileName, Stream ostream)
    {
      // The remote stream is disposed after copying, but the caller's output stream is left open.
      using (Stream istream = await OpenForReadAsync(fileName))
      {
        await istream.CopyToAsync(ostream);
      }


    }

    /// <summary>
    /// Upload a file to the LN server. The file will come from the client to which input stream is connected.
    /// </summary>
    /// <param name="istream">Input data stream</param>
    /// <returns>The file name created on the server</returns>
    public async Task<String> UploadToServerAsync(Stream istream)
    {
      Logger.Info("UploadToServerAsync(Stream)");

      if (!Connected)
      {
        throw new InvalidOperationException("Not connected");
      }
      String query = "?method=file_upload";

      StreamContent content = new StreamContent(istream);
      HttpResponseMessage response = await m_httpClient.PostAsync(query, content);
      HttpContent responseContent = response.Content;

      if (response.IsSuccessStatusCode)
      {
        String name = await responseContent.ReadAsStringAsync();
        Logger.Info("Upload completed; file: " + name);
        return name;
      }
      else if (response.StatusCode == HttpStatusCode.InternalServerError)
      {
        throw await handleErrorResponseAsync(responseContent);
      }
      else
      {
        response.EnsureSuccessStatusCode();
        return "";
      }
    }

    /// <summary>
    /// Upload a file to the LN server. The file will come from the client to which input stream is connected.
    /// </summary>
    /// <param name="istream">Input data stream to the file</param>
    /// <param name="monitor">Upload monitoring</param>
    /// <returns></returns>
    public async Task<String> UploadToServerAsync(Stream istream, IUploadMonitor monitor, System.Threading.CancellationToken cancellationToken)
    {
      Logger.Info("UploadToServerAsync(Stream, IUploadMonitor, CancellationToken)");

      if (!Connected)
      {
        throw new InvalidOperationException("Not connected");
      }
      String query = "?method=file_upload";

      ProgressableStreamContent content = new ProgressableStreamContent(istream, monitor);
            
      try
      {
        HttpResponseMessage response = await m_httpClient.PostAsync(query, content, cancellationToken);
        HttpContent responseContent = response.Content;

        if (response.IsSuccessStatusCode)
        {
          String name = await responseContent.ReadAsStringAsync();
          Logger.Info("Upload completed; file: " + name + " (" + monitor.Uploaded + " bytes)");
          return name;
        }
        else if (response.StatusCode == HttpStatusCode.InternalServerError)
        {
          throw await handleErrorResponseAsync(responseContent);
        }
        else
        {
          response.EnsureSuccessStatusCode();
        }
      }
      catch (System.Threading.Tasks.TaskCanceledException)
      {
        Logger.Info("Upload cancelled after " + monitor.Uploaded + " bytes");
      }

      return "";
    }

#pragma warning restore 1591  
    private async Task<Stream> OpenForReadAsync(String filename)
    {
      Logger.Info("OpenForReadAsync file:" + filename);
            
      if (!Connected)
      {
        throw new InvalidOperationException("Not connected");
      }

      // The file name is appended unescaped, so characters such as & or # would change the query.
      String query = "?method=file_download&filename=" + filename;

      // ResponseHeadersRead returns as soon as the headers arrive, so large downloads are streamed
      // instead of being buffered in memory.
      HttpResponseMessage response = await m_httpClient.GetAsync(query, HttpCompletionOption.ResponseHeadersRead);
      HttpContent content = response.Content;

      if (response.IsSuccessStatusCode)
      {
        var istream = await content.ReadAsStreamAsync();
        Logger.Info("OpenForReadAsync succeeds");
        return istream;
      }
      else if (response.StatusCode == HttpStatusCode.InternalServerError)
      {
        throw await handleErrorResponseAsync(content);
      }
      else
      {
        response.EnsureSuccessStatusCode();
        return null;
      }
    }

    private String ToPrettyXml(Stream input)
    {

      long initialPosition = input.Position;
      
      // Fragment conformance allows bodies with several root elements or no XML declaration to be
      // formatted for the log.
      var xmlReaderSettings = new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment };
      var reader = XmlReader.Create(input, xmlReaderSettings);

      StringBuilder sb = new StringBuilder();
      XmlWriterSettings settings = new XmlWriterSettings();
      settings.Indent = true;

      // Create a XmlWriter using XmlWriterSettings
      using (XmlWriter writer = System.Xml.XmlWriter.Create(sb, settings))
      {        
        writer.WriteNode(reader, false);        
      }

      input.Position = initialPosition;

      return sb.ToString();
    }

    private void setBasicAuthenticationHeader()
    {
      if (m_httpClient != null)
      {
        // Basic credentials are user:password in UTF-8, then Base64. For example, "a:b" becomes
        // "YTpi".
        byte[] credentials = Encoding.UTF8.GetBytes(User + ":" + Password);
        m_httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(credentials));
      }
    }

    private void setBearerToken(string token)
    {
      if (m_httpClient != null)
      {
        m_httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
      }
    }

    /// <summary>
    /// Idle task created in order to avoid idle server
    /// and deterioration in network performance or LN servlet. 
    /// 
    /// </summary>
    private void StartIdleTask(int delay)
    {
      Logger.Debug("StartIdleTask, delay:" + delay.ToString());
      // Each ping schedules the next one through a continuation instead of a loop, so no thread is
      // held between pings. The chain stops once Connected is false or a disconnect is pending,
      // and the check runs only after the delay has elapsed.
      Task.Delay(delay).GetAwaiter().OnCompleted(async () =>
      {
        if (Connected && !m_disconnectPending)
        {
          try
          {
            Logger.Debug("Send ping");
            await m_httpClient.GetAsync("?method=ping");
          }
          catch (Exception ex)
          {
            if (Logger.IsInfoEnabled)
              Logger.Error("ping failed", ex);
            // Disregarded
          }
          // The next ping is rescheduled even when this one failed, so a single network error does
          // not end the keep-alive chain.
          StartIdleTask(delay);
        }
      });
    }

    
  }
}
