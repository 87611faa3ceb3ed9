/*
 * Holds configuration and entitlement data in public fields, nested as UpdateJSon containing
 * LMAIConfig, which holds an AmzConfig, and Entitlements.
 */
using static IURLDLPlugins.LMAILogin;
using System.Collections.Generic;

namespace UrlDL
{
  public class AmzConfig
  {
    public string clientId;
    public string redirectUrl;
    public string loginStem;

    /// <summary>
    /// Copies the three fields into the login library's own AmzConfig type.
    /// </summary>
    public IURLDLPlugins.LMAILogin.AmzConfig ToLoginConfig()
    {
      return new IURLDLPlugins.LMAILogin.AmzConfig()
      {
        clientId = clientId,
        loginStem = loginStem,
        redirectUrl = redirectUrl,
      };
    }

    public AmzConfig Clone()
    {
      return new AmzConfig()
      {
        clientId = clientId,
        loginStem = loginStem,
        redirectUrl = redirectUrl
      };
    }
  }

  public class LMAIConfig
  {
    public uint version;
    public AmzConfig amzConfig;
    public string userAgent;
    public ulong allowedTime;

    /// <summary>
    /// amzConfig is cloned as well, so the copy shares no mutable object with the original; a null
    /// amzConfig makes this throw.
    /// </summary>
    public LMAIConfig Clone()
    {
      return new LMAIConfig()
      {
        amzConfig = amzConfig.Clone(),
        userAgent = userAgent,
        allowedTime = allowedTime,
        version = version
      };
    }
  }

  public class Entitlement
  {
    public string data;
    public string config;
  }

  public class Entitlements
  {
    /// <summary>
    /// Maps each key to a list of entitlement entries.
    /// </summary>
    public Dictionary<string, List<Entitlement>> items;
    public string iperror;
  }

  public class UpdateJSon
  {
    public string updateUrl;
    public ulong updateTime;
    public LMAIConfig config;
    public Entitlements plugins;
    public string activeIPAddress;
  }
}
