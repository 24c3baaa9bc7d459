/*
 * Talks to a cloud service for fireplaces over HTTP. Link stores the credentials and builds a
 * shared client. signIn posts those credentials as a form and keeps the returned session cookies
 * and user id. get and post run requests on the shared client under one lock, signing in again
 * once if the server answers 403. fireplaces walks the account's locations and then their devices,
 * poll reads one state, and longPoll runs on a client the caller owns, which should come from
 * createClient so it carries the captured cookies. Link must come first, since without a shared
 * client signIn returns false and every request fails.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
  public class IntelliFireCloud : IDisposable
  {
    public const string cUrl = "https://iftapi.net";
    public const string cForm = "application/x-www-form-urlencoded";
    public const string cJson = "application/json";
    /// <summary>
    /// Seconds handed to createClient for the shared client built in Link.
    /// </summary>
    public const int cTimeout = 15;
    public const int cLongPoll = 61;

    public Action<string> onConsole;
    public Action<string, Exception> onException;

    public string url { get; private set; } = cUrl;
    public string userId { get; private set; } = string.Empty;
    public bool isSignedIn { get; private set; } = false;
    /// <summary>
    /// Holds the HTTP status of the latest shared-client exchange, or 0 when no response was
    /// received.
    /// </summary>
    public int lastStatus { get; private set; } = 0;

    private SOLNOTECHttp httpClient;
    private string userName = string.Empty;
    private string passWord = string.Empty;

    // session cookies captured at sign-in, replayed on every later client
    private static readonly string[] cookieNames = { "user_id", "session", "GCLB" };
    /// <summary>
    /// Guards the shared client, isSignedIn and the credentials. get and post call signIn while
    /// already holding it, which works because Monitor locks are reentrant.
    /// </summary>
    private readonly object signalLock = new object();
    /// <summary>
    /// Locked on its own so createClient and longPoll can read it without taking signalLock.
    /// </summary>
    private readonly List<KeyValuePair<string, string>> cookies = new List<KeyValuePair<string, string>>();

    public IntelliFireCloud()
    {
    }

    /// <summary>
    /// Cookies and userId are not cleared here, so clients made later by createClient still replay
    /// the old session. get and post fail until Link builds a new shared client.
    /// </summary>
    private void Cleanup()
    {
      onConsole?.Invoke("SOLNOTEC.IntelliFire Disposed");
      lock (signalLock)
      {
        httpClient?.Dispose();
        httpClient = null;
        isSignedIn = false;
      }
    }

    public void Dispose()
    {
      Cleanup();
    }

    /// <summary>
    /// Only the shared client is updated; clients already returned by createClient keep the
    /// callback they were built with.
    /// </summary>
    public void setConsole(Action<string> console)
    {
      onConsole = console;
      if (httpClient != null)
        httpClient.onConsole = console;
    }

    // configure the cloud account, validates nothing until signIn() is called
    public void Link(string username, string password, string url = "")
    {
      onConsole?.Invoke("SOLNOTEC.IntelliFire linking account " + username + " at " + url + "]");
      lock (signalLock)
      {
        userName = (username ?? string.Empty).Trim();
        passWord = password ?? string.Empty;
        this.url = string.IsNullOrEmpty(url) ? cUrl : url.Trim().TrimEnd('/');
        isSignedIn = false;
        httpClient?.Dispose();
        // The new client starts with whatever cookies an earlier sign-in captured, yet isSignedIn
        // is reset, so the next request signs in again.
        httpClient = createClient(cTimeout);
      }
    }

    // build a client pointed at the config endpoint, with any captured cookies
    internal SOLNOTECHttp createClient(int timeout)
    {
      onConsole?.Invoke($"SOLNOTEC.IntelliFire createClient timeout seconds [{timeout}]");
      // The callbacks are copied now, later changes to onConsole or onException do not reach this
      // client.
      SOLNOTECHttp client = new SOLNOTECHttp(true, true) { onConsole = onConsole, onException = onException };
      client.Link(this.url + "/app", timeout, cForm);
      lock (cookies)
        client.AddCookies(cookies);
      return client;
    }

    // authenticate against /api/user/sign_in, captures the returned cookies and userId
    public bool signIn()
    {
      onConsole?.Invoke("SOLNOTEC.IntelliFire signIn user [" + userName + "]");
      try
      {
        lock (signalLock)
        {
          SOLNOTECHttp client = httpClient;
          if (client is null || userName == string.Empty)
            return false;

          // Clears the shared client's cookies before the credentials are posted, so the sign-in
          // request carries no earlier session's cookies.
          client.ClearCookies();
          client.postString("/api/user/sign_in", "user_id=" + Uri.EscapeDataString(userName) + "&password=" + Uri.EscapeDataString(passWord), null, cForm);
          lastStatus = status(client);
          // Both 200 and 204 count as success, and any other code, including 0 for no response,
          // fails.
          if (lastStatus != 204 && lastStatus != 200)
          {
            onConsole?.Invoke(string.Format("SOLNOTEC.IntelliFire signIn failed status [{0}]", lastStatus));
            isSignedIn = false;
            return false;
          }

          lock (cookies)
          {
            // The list is rebuilt from this response only. Names with empty values are left out,
            // but userId is assigned even when empty, so a missing user_id cookie leaves
            // isSignedIn false.
            cookies.Clear();
            foreach (string name in cookieNames)
            {
              KeyValuePair<string, string> kvp = client.GetCookie(name);
              if (!string.IsNullOrEmpty(kvp.Value))
                cookies.Add(new KeyValuePair<string, string>(name, kvp.Value));
              if (name == "user_id")
                userId = kvp.Value ?? string.Empty;
            }
          }

          isSignedIn = userId != string.Empty;
          if (!isSignedIn)
            onConsole?.Invoke("SOLNOTEC.IntelliFire signIn rejected");

          return isSignedIn;
        }
      }
      catch (Exception e)
      {
        // An exception returns false without touching isSignedIn.
        onException?.Invoke("SOLNOTEC.IntelliFire signIn", e);
      }
      return false;
    }

    private static int status(SOLNOTECHttp client)
    {
      return (client?.Response != null) ? (int)client.Response.StatusCode : 0;
    }

    // simple authenticated get path, used by fireplaces() and poll(), re-authenticates on 403
    private string get(string path)
    {
      onConsole?.Invoke("SOLNOTEC.IntelliFire get path [" + path);
      lock (signalLock)
      {
        // At most two tries. If the first answers 403, isSignedIn is cleared and the second pass
        // signs in again and repeats the request, and a second 403 ends the loop with an empty
        // string. Any other non-200 code returns empty at once.
        for (int attempt = 0; attempt < 2; attempt++)
        {
          if (!isSignedIn && !signIn())
            return string.Empty;

          SOLNOTECHttp client = httpClient;
          if (client is null)
            return string.Empty;

          string body = client.getString(path, 1);
          lastStatus = status(client);

          if (lastStatus == 200)
            return body ?? string.Empty;

          if (lastStatus != 403)
            return string.Empty;

          isSignedIn = false;
        }
      }
      return string.Empty;
    }

    // the fireplaces linked to the account, one record per unit with its device key
    public List<IntelliFireEntry> fireplaces()
    {
      onConsole?.Invoke("SOLNOTEC.IntelliFire fireplaces");
      try
      {
        string body = get("/api/user/locations");
        // An empty result means the request failed and yields null, while a body without a
        // "locations" array yields an empty list.
        if (body == string.Empty)
          return null;

        List<IntelliFireEntry> list = new List<IntelliFireEntry>();
        JArray locations = JObject.Parse(body)["locations"] as JArray;
        if (locations is null)
          return list;

        foreach (JToken location in locations)
        {
          string locationId = (string)location["location_id"] ?? string.Empty;
          if (locationId == string.Empty)
            continue;

          string detail = get("/api/location/" + Uri.EscapeDataString(locationId));
          // If any location's detail request fails, the whole result is discarded and null is
          // returned, not a partial list.
          if (detail == string.Empty)
            return null;

          JArray devices = JObject.Parse(detail)["devices"] as JArray;
          if (devices is null)
            continue;

          foreach (JToken device in devices)
          {
            string serial = (string)device["serial"] ?? string.Empty;
            // Devices without a serial are skipped; every other missing field becomes an empty
            // string.
            if (serial == string.Empty)
              continue;

            list.Add(new IntelliFireEntry
            {
              serial = serial,
              name = (string)device["device_name"] ?? string.Empty,
              brand = (string)device["brand"] ?? string.Empty,
              apiKey = (string)device["key_id"] ?? string.Empty,
              location = (string)location["location_name"] ?? string.Empty
            });
          }
        }
        return list;
      }
      catch (Exception e)
      {
        onException?.Invoke("SOLNOTEC.IntelliFire fireplaces", e);
      }
      return null;
    }

    // one state read of the given fireplace, parsed from the poll response
    public JObject poll(string serial)
    {
      onConsole?.Invoke("SOLNOTEC.IntelliFire poll serial [" + serial);
      try
      {
        string body = get("/api/device/" + serial + "/poll_post");
        // An empty body gives null, and a body that is not valid JSON throws into the catch, which
        // reports it and also returns null.
        return body == string.Empty ? null : JObject.Parse(body);
      }
      catch (Exception e)
      {
        onException?.Invoke("SOLNOTEC.IntelliFire poll", e);
      }
      return null;
    }

    // one long-poll exchange on the caller's own client, returns the status code.
    // a 403 means the session needs re-auth, the client then gets the new cookies.
    public int longPoll(SOLNOTECHttp http, string serial, out JObject state)
    {
      onConsole?.Invoke("SOLNOTEC.IntelliFire longPoll serial [" + serial);
      state = null;
      try
      {
        // No lock is taken here, so a slow exchange on the caller's client does not hold up get or
        // post on the shared one.
        if (http is null)
          return 0;

        string body = http.getString("/api/device/" + serial + "/poll_post?device_online=1", 1);
        int code = status(http);
        // state stays null unless the code is 200 with a non-empty body.
        if (code == 200 && !string.IsNullOrEmpty(body))
          state = JObject.Parse(body);
        if (code == 403)
        {
          isSignedIn = false;
          // signIn takes signalLock and rebuilds the cookie list, which then replaces the caller's
          // cookies. The 403 is still returned so the caller decides whether to retry.
          if (signIn())
          {
            http.ClearCookies();
            lock (cookies)
              http.AddCookies(cookies);
          }
        }
        return code;
      }
      catch (Exception e)
      {
        onException?.Invoke("SOLNOTEC.IntelliFire longPoll", e);
      }
      return 0;
    }

    // post a control command, the body is the app's {command,value} json form
    public bool post(string serial, string command, long value)
    {
      onConsole?.Invoke(string.Format("SOLNOTEC.IntelliFire post serial [{0}] command [{1}] value [{2}]", serial, command, value));
      try
      {
        lock (signalLock)
        {
          for (int attempt = 0; attempt < 2; attempt++)
          {
            if (!isSignedIn && !signIn())
              return false;

            SOLNOTECHttp client = httpClient;
            if (client is null)
              return false;

            // The body is compact JSON, for a command "X" with value 1 it is
            // {"command":"X","value":1}, sent with the JSON content type instead of the form type
            // used for sign-in.
            client.postString("/api/device/" + serial + "/apply_command", new JObject { { "command", command }, { "value", value } }.ToString(Newtonsoft.Json.Formatting.None), null, cJson);
            lastStatus = status(client);

            // Same two-try handling as get, with 200 and 204 counting as success and 403
            // triggering one new sign-in.
            if (lastStatus == 204 || lastStatus == 200)
              return true;

            if (lastStatus != 403)
              return false;

            isSignedIn = false;
          }
        }
      }
      catch (Exception e)
      {
        onException?.Invoke("SOLNOTEC.IntelliFire post", e);
      }
      return false;
    }
  }

  // one fireplace linked to an account
  public class IntelliFireEntry
  {
    /// <summary>
    /// Each field starts empty, and fireplaces fills each one, using an empty string when the JSON
    /// lacks it.
    /// </summary>
    private string id = string.Empty;
    private string deviceName = string.Empty;
    private string brandName = string.Empty;
    private string key = string.Empty;
    private string locationName = string.Empty;

    public IntelliFireEntry()
    {
    }

    public string serial { get => id; set => id = value; }
    public string name { get => deviceName; set => deviceName = value; }
    public string brand { get => brandName; set => brandName = value; }
    public string apiKey { get => key; set => key = value; }
    public string location { get => locationName; set => locationName = value; }
  }
}
