/*
 * Login record holding the user name, password, access and refresh tokens and auto-login flags,
 * keyed by a string ID through IMayHaveID.
 */
using System;
using TransApp.Core.NoSQL;

namespace TransApp.Core.Models;

public class AccessTokenModel:IMayHaveID
{
    public string ID { get; set; }
    public string uuid { get; set; }
    public string userId { get; set; }
    public string parent { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }

    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    public bool AutoLogin { get; set; }
    public bool RememberPassword { get; set; }

    public string GetID()
    {
        return ID;
    }

    /// <summary>
    /// Set to local time when the object is constructed; nothing shown here updates it later.
    /// </summary>
    public DateTime LastUpdateTime { get; set; } = DateTime.Now;

}
