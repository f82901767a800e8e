/*
 * Converts a mailbox between its in-memory IMailBox form and a protocol buffer byte array, in both
 * directions. InitFromByteArray parses the bytes into a MailboxProtobuf.Mailbox and copies each
 * section (OS profile, network, repair session, users, chat, flags, assorted strings) into a new
 * MailboxData. AsByteArray reads the same sections from the IMailBox getters and builds the
 * message back up. Wi-Fi passwords, local account passwords, the chat continuity token and the
 * refresh token pass through EncryptString and DecryptString, which both take their cipher from
 * MBoxCipher.GetInstance. A static flag set through ExcludePrivateFieldsFromSave is shared by
 * every instance and makes both directions leave out Wi-Fi and local account passwords, so it must
 * be set before either call.
 */
using utilities;
using System;
using System.Collections.Generic;
using System.Text;
using Google.ProtocolBuffers;
using MailboxProtobuf;
using CryptoUtilities;
using Mailbox;

namespace Mailbox
{
    /// <summary>
    /// Holds no per-instance state; the only shared state is the static exclusion flag, and each
    /// call creates its own builders and result.
    /// </summary>
    class GProtoBufferPersistableMailbox : IPersistableMailbox
    {
        #region constant values
        /// <summary>
        /// Returned by GetMailboxVersion; neither conversion writes it into or reads it from the
        /// byte array.
        /// </summary>
        private const string _version = "1.0";
        /// <summary>
        /// Static, so a value set through any instance applies to all of them and stays until set
        /// again; false means passwords are written on save and decrypted on load.
        /// </summary>
        private static bool _excludePrivateFields = false;
        private const MailboxProtobuf.UserRole Default_Proto_Role = MailboxProtobuf.UserRole.Guest;
        private const UserRole Default_Win_Role = UserRole.Guest;
        private const MailboxProtobuf.AcctType Default_Proto_AcctType = MailboxProtobuf.AcctType.Unknown;
        private const AccountType Default_Win_AcctType = AccountType.Unkonwn;
        private const MailboxProtobuf.WifiSecurity Default_Proto_WifiSec = MailboxProtobuf.WifiSecurity.WPA2PSK;
        #endregion

        #region Utitlies
        public string GetMailboxVersion()
        {
            return _version;
        }
        /// <summary>
        /// Calling with no argument restores the default of false, so passwords are included again.
        /// </summary>
        public void ExcludePrivateFieldsFromSave(bool excludePrivateFields = false)
        {
            _excludePrivateFields = excludePrivateFields;
        }
        /// <summary>
        /// Read-only view of the same static flag; both conversion directions and the user helpers
        /// consult it on every call.
        /// </summary>
        public static bool ShouldExcludePrivateFieldsFromSave
        {
            get { return _excludePrivateFields; }
        }
        #endregion

        /// <summary>
        /// Returns null only when the bytes cannot be parsed; after that every section is copied,
        /// and a Wi-Fi network or user that cannot be converted is dropped from its list rather
        /// than failing the whole load. Other exceptions are not caught here.
        /// </summary>
        public IMailBox InitFromByteArray(byte[] buffer)
        {
            LogWrapper.Logger.Debug("GProtoBufferMailbox InitFromByteArray enter");
            string pwdDecrypted;
            MailboxData mailboxData = new MailboxData();

            MailboxProtobuf.Mailbox.Builder mailboxBld = MailboxProtobuf.Mailbox.CreateBuilder();
            MailboxProtobuf.Mailbox mailboxPB;
            // Convert proto mailbox to windows mailbox
            try
            {
                // MergeFrom parses the wire bytes and Build checks the message; a truncated buffer
                // or a missing required field throws here, and the catch turns that into a null
                // result.
                mailboxPB = mailboxBld.MergeFrom(buffer).Build();
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Fatal("mailboxBld.MergeFrom(buffer).Build() failed. Exception:" + e);
                return null;
            }
            LogWrapper.Logger.Debug("GProtoBufferMailbox InitFromByteArray after build mailboxData");

            // WindowsVersion
            LogWrapper.Logger.FatalIf(mailboxPB.MainOSProfile != null, "InitFromByteArray mailboxData.MainOSProfile is null!");
            LogWrapper.Logger.FatalIf(mailboxPB.MainOSProfile.WinVersion != null, "InitFromByteArray mailboxData.MainOSProfile.WinVersion is null!");
            var windowsVersionPB = mailboxPB.MainOSProfile.WinVersion;
            // WinVersion is required field
            LogWrapper.Logger.FatalIf(windowsVersionPB != null, "mailboxData.MainOSProfile.WinVersion shouldn't be null!");
            LogWrapper.Logger.Debug("OSFriendlyName:" + windowsVersionPB.OsName);
            // Arguments are positional, so their order is tied to the WindowsVersionInfo
            // constructor; AsByteArray writes the same nine values back from the
            // WindowsVersionInfo properties.
            WindowsVersionInfo winVersion = new WindowsVersionInfo(windowsVersionPB.ProductName, windowsVersionPB.CurrentVersion, windowsVersionPB.CurrentBuildNumber,
                windowsVersionPB.EditionID, windowsVersionPB.PathName, windowsVersionPB.SystemRoot, windowsVersionPB.CurrentMajorVersion, windowsVersionPB.CurrentMinorVersion, windowsVersionPB.OsName);
            mailboxData.SetWinVersion(winVersion);

            // TimeZoneInformation
            LogWrapper.Logger.FatalIf(mailboxPB.MainOSProfile.TimeZone != null, "InitFromByteArray mailboxData.MainOSProfile.TimeZone is null!");
            // The time zone travels as one serialized string; FromSerializedString is the reverse
            // of the GenSerializedString call in AsByteArray.
            var timeZone = TimeZoneSARemediation.FromSerializedString(mailboxPB.MainOSProfile.TimeZone.SerializedData);
            mailboxData.SetTimeZone(timeZone);

            // Hostname
            string hostName = mailboxPB.MainOSProfile.HostName;
            mailboxData.SetHostName(hostName);

            // Locale
            int locale = mailboxPB.MainOSProfile.Locale;
            mailboxData.SetLocale(locale);

            // IsWinREDisabledByRepair
            bool isWinREDisabledByRepair = mailboxPB.MainOSProfile.IsWinREDisabledByRepair;
            mailboxData.SetWinREDisabledByRepair(isWinREDisabledByRepair);

            NetworkConfig netConfig = mailboxPB.NetConfig;
            LogWrapper.Logger.FatalIf(netConfig != null, "Coding miss: netConfig is null in protobuf mailboxData");
            // IPV4Configuration
            var ipv4Configurations = netConfig.WiredIPv4List;//wired
            // Wired configurations are set only when at least one is stored, so an empty list
            // leaves the MailboxData value as it was rather than replacing it with an empty list.
            if (ipv4Configurations != null && 0 < ipv4Configurations.Count)
            {
                List<IPV4Configuration> iPV4Configurations = new List<IPV4Configuration>();
                foreach (var ipv4 in ipv4Configurations)
                {
                    // The proxy argument starts as null and is filled in only when the stored
                    // proxy converts to a valid ProxyConfiguration; otherwise the entry keeps no
                    // proxy.
                    IPV4Configuration ipv4Configuration = new IPV4Configuration(ipv4.ShouldUseDHCP, ipv4.MacAddress, ipv4.DNSList, ipv4.IP, ipv4.Mask, ipv4.Gateway, null);
                    ProxyConfiguration proxyCfg;
                    if (this.ConvertProxyFromBytes(ipv4.WiredProxy, out proxyCfg))
                    {
                        ipv4Configuration.WiredProxy = proxyCfg;
                    }
                    iPV4Configurations.Add(ipv4Configuration);
                }
                mailboxData.SetIpv4Configurations(iPV4Configurations);
            }

            // WifiNetwork
            var connections = netConfig.WIFIConnectionList;
            if (connections != null && 0 < connections.Count)
            {
                var wifiNetworkList = new List<WifiNetwork>();
                foreach (var item in connections)
                {
                    bool decryptOK = false;
                    // With the exclusion flag on, a stored password is ignored and the network
                    // loads with a null password; an absent or zero-length password also gives
                    // null without calling the cipher.
                    if (!ShouldExcludePrivateFieldsFromSave && item.Password != null && 0 < item.Password.Length)
                    {
                        decryptOK = DecryptString(item.Password.ToByteArray(), out pwdDecrypted);
                    }
                    else
                    {
                        decryptOK = true;
                        pwdDecrypted = null; // service can store empty encrypted passwrods
                    }

                    // A failed decryption drops only this network from the list and logs its SSID
                    // through the helper below; the remaining networks still load.
                    if (decryptOK)
                    {
                        // Security goes back through ConvertSecurityProto2Win, so an unrecognised
                        // stored value becomes WPA2PSK.
                        var wifiItem = new WifiNetwork(item.SSID, pwdDecrypted, ConvertSecurityProto2Win(item.Security),
                            item.AutoConnect, item.IsHidden, item.UserName, null);  // no proxy 
                        ProxyConfiguration proxyCfg;
                        if (this.ConvertProxyFromBytes(item.WifiProxy, out proxyCfg))
                        {
                            wifiItem.WifiProxy = proxyCfg;
                        }
                        wifiNetworkList.Add(wifiItem);
                    }
                    else
                    {
                        string ssid = Utils.ObfuscateMsg.ObfuscateAPname(item.SSID);
                        LogWrapper.Logger.Error("DecryptString failed for WIFI SSID:" + ssid);
                    }

                }
                // Reached only when the stored list was non-empty; if every password fails to
                // decrypt, the list set here is empty.
                mailboxData.SetWifiNetworks(wifiNetworkList);
            }

            // SOS Repair Session Info
            var sosRepairSessionInfo = mailboxPB.SosRepairSessionInfo;
            // Repair session fields are copied as stored; the status goes through
            // CovertRepairStatusProto2Win, which maps any unnamed value to Notstarted.
            mailboxData.SetSOSRepairSessionID(sosRepairSessionInfo.Repairsessionid);
            mailboxData.SetSOSRepairStatus(CovertRepairStatusProto2Win(sosRepairSessionInfo.Repairstatus));
            mailboxData.SetSOSRepairTimeStamp(sosRepairSessionInfo.Repairtimestamp);
            mailboxData.SetSOSRepairAttempts(sosRepairSessionInfo.Repairattempts);
            mailboxData.SetLastPassedSOSRepairSessionID(sosRepairSessionInfo.Lastpassedrepairid);

            // User Preferences
            var userPreferences = mailboxPB.UserPreferencesList;
            // Users are copied only when at least one preference is stored; the list set may still
            // be empty if every user fails to convert.
            if (userPreferences != null && 0 < userPreferences.Count)
            {
                List<WindowsUserSettings> winUsers = new List<WindowsUserSettings>();
                foreach (var item in userPreferences)
                {
                    // getWinUser returns null for an unknown account type, a missing account
                    // sub-message or a credential that cannot be Base64-decoded, and such users
                    // are skipped.
                    WindowsUserSettings winUser = getWinUser(item);
                    if (winUser != null)
                    {
                        winUsers.Add(winUser);
                    }
                }
                mailboxData.SetWindowsUsers(winUsers);
            }

            // Chat settings
            var chatContinuityToken = mailboxPB.ChatContinuityToken;
            // DecryptString leaves pwdDecrypted null when it fails, so a token that cannot be
            // decrypted reaches ChatSettings as null, the same as a missing token.
            if (chatContinuityToken != null && 0 < chatContinuityToken.Length) // this is not string
            {
                DecryptString(chatContinuityToken.ToByteArray(), out pwdDecrypted);
            }
            else
            {
                pwdDecrypted = null;
            }
            var chatSpecURL = mailboxPB.ChatSpecURL; // this does not have length
            mailboxData.SetChatSettings(new ChatSettings(pwdDecrypted, chatSpecURL));

            // Web portal url
            var webportalURL = mailboxPB.WebportalURL;
            mailboxData.SetWebPortalURL(webportalURL);

            // pwdDecrypted is reused, but DecryptString resets it to null first, so an empty
            // refresh token stores null rather than the chat token decrypted above.
            DecryptString(mailboxPB.MyAccountRefreshToken.ToByteArray(), out pwdDecrypted);
            mailboxData.SetMyAccountRefreshToken(pwdDecrypted);

            // DDV Alteration codes
            mailboxData.SetDDVAlterCodes(mailboxPB.DDVAlterCodesList);


            // SOS reason codes
            mailboxData.SetSOSReasonCodes(mailboxPB.SOSReasonCodesList);

            // Misc flags
            MiscFlags miscFlags = mailboxPB.MiscFlags;
            // AsByteArray writes these members only when they are true or nonzero; an unset member
            // reads back as false or zero, which matches the value that was skipped.
            if (miscFlags != null)
            {
                mailboxData.SetRAIDEnabledFlag(miscFlags.IsRaidActivated);
                mailboxData.SetSoftwareBasedEncryptionFlag(miscFlags.IsSoftBasedEncryptionUsed);
                mailboxData.SetDBarLastStatus(miscFlags.DBarStatusCode);
            }

            // User msg
            mailboxData.SetUserActivityLogPath(mailboxPB.UserActivityLogPath);
            mailboxData.SetHasUserAcceptedEULAFlag(mailboxPB.HasUserAcceptedEULA);
            mailboxData.SetIsSAEulaAcceptedFlag(mailboxPB.IsSAEulaAccepted);

            // Heartbeat message
            string hashStr = mailboxPB.HeartbeatMsgHash;
            mailboxData.SetHeartbeatMsgHash(hashStr);

            // ABR collection log
            string logNum = mailboxPB.DiagsLogNumber;
            // Only a null value is skipped; an empty string is still passed to MailboxData.
            if (logNum != null)
            {
                mailboxData.SetDiagsLogNumber(logNum);
            }

            // Required for Enable BL
            bool requireEnableBL = mailboxPB.RequireEnableBL;
            mailboxData.SetRequireEnableBL(requireEnableBL);
            // RemoteLogInformation for temp remote Logs Request
            string remoteLogRequestId = mailboxPB.RemoteLogRequestID;
            mailboxData.SetRemoteLogRequestID(remoteLogRequestId);
            string warrantyEndDate = mailboxPB.WarrantyEndDate;
            mailboxData.SetWarrantyEndDate(warrantyEndDate);
            // The parse failure above is the only path in this method that returns null.
            return mailboxData;
        }

        /// <summary>
        /// Returns true only when the stored proxy exists and the built ProxyConfiguration reports
        /// IsValid; on false the out value is null or an invalid object, and both callers then
        /// leave the proxy unset.
        /// </summary>
        private bool ConvertProxyFromBytes(ProxyConfig proxyConfig, out ProxyConfiguration proxyCfg)
        {
            proxyCfg = null;
            if (proxyConfig == null)
            {
                return false;
            }
            // Authentication is kept only when AuthFlag is set and at least one credential is
            // non-empty. Example: AuthFlag true, UserName "u", Passwd "" keeps auth with those
            // values; AuthFlag true with both empty falls to the else branch and builds an
            // unauthenticated proxy with empty credentials.
            if (proxyConfig.AuthFlag &&(!string.IsNullOrEmpty(proxyConfig.UserName) || !string.IsNullOrEmpty(proxyConfig.Passwd)))
            {
                // ProxyServer is trimmed in both branches, so a stored " host " becomes "host"
                // before IsValid runs.
                proxyCfg = new ProxyConfiguration(proxyConfig.EnableProxy, proxyConfig.ProxyServer.Trim(), proxyConfig.PortNum, true, proxyConfig.UserName, proxyConfig.Passwd);
            }
            else
            {
                proxyCfg = new ProxyConfiguration(proxyConfig.EnableProxy, proxyConfig.ProxyServer.Trim(), proxyConfig.PortNum, false, "", "");
            }
            bool isValid = proxyCfg?.IsValid() ?? false;
            return isValid;
        }

        /// <summary>
        /// Reverse of ConvertProxyFromBytes: a null or invalid configuration returns false and the
        /// caller writes no proxy field.
        /// </summary>
        private bool ConvertProxyToBytes(ProxyConfiguration proxyCfg, out ProxyConfig proxyConfig)
        {
            proxyConfig = null;
            if (proxyCfg?.IsValid() != true)
            {
                return false;
            }

            var proxyConfigBld = ProxyConfig.CreateBuilder();
            proxyConfigBld.SetEnableProxy(proxyCfg.enableProxy);
            proxyConfigBld.SetProxyServer(proxyCfg.proxyName);
            proxyConfigBld.SetPortNum(proxyCfg.port);
            proxyConfigBld.SetAuthFlag(proxyCfg.authFlag);
            // Credentials are written only with authFlag; when it is false the user name and
            // password fields stay unset.
            if (proxyCfg.authFlag)
            {
                proxyConfigBld.SetUserName(proxyCfg.loginName);
                proxyConfigBld.SetPasswd(proxyCfg.passwd);
            }
            proxyConfig = proxyConfigBld.Build();
            return true;
        }

        // Serialization
        public byte[] AsByteArray(IMailBox mailboxData)
        {
            MailboxProtobuf.Mailbox.Builder mailboxBld = MailboxProtobuf.Mailbox.CreateBuilder();

            // NetworkConfig
            NetworkConfig.Builder networkBld = NetworkConfig.CreateBuilder();

            // IPV4Configuration for wired NIC
            List<IPV4Configuration> iPV4Configurations = mailboxData.GetIpv4Configurations();
            if (iPV4Configurations != null && 0 < iPV4Configurations.Count)
            {
                foreach (var iPV4Config in iPV4Configurations)
                {
                    MailboxProtobuf.IPV4Configuration.Builder iPV4ConfigBld = MailboxProtobuf.IPV4Configuration.CreateBuilder();
                    iPV4ConfigBld.SetShouldUseDHCP(iPV4Config.DHCP);
                    // Each address field is written only when the Utils validity check passes; an
                    // invalid IP, mask, gateway or MAC is left unset and reads back as the
                    // protobuf default of zero.
                    if (Utils.IsValidIPv4AddressUInt32(iPV4Config.IP))
                    {
                        iPV4ConfigBld.SetIP(iPV4Config.IP);
                    }
                    if (Utils.IsValidIPv4AddressUInt32(iPV4Config.Mask))
                    {
                        iPV4ConfigBld.SetMask(iPV4Config.Mask);
                    }
                    if (Utils.IsValidIPv4AddressUInt32(iPV4Config.Gateway))
                    {
                        iPV4ConfigBld.SetGateway(iPV4Config.Gateway);
                    }
                    if (Utils.IsValidMacAddressUInt64(iPV4Config.MacAddress))
                    {
                        iPV4ConfigBld.SetMacAddress(iPV4Config.MacAddress);
                    }
                    if (null != iPV4Config.DNSs)
                    {
                        iPV4ConfigBld.AddRangeDNS(iPV4Config.DNSs);
                    }
                    ProxyConfig wiredProxyCfg;
                    // The wired entry is added even when its proxy is null or invalid; only the
                    // proxy field is left out.
                    if (this.ConvertProxyToBytes(iPV4Config.WiredProxy, out wiredProxyCfg))
                    {
                        iPV4ConfigBld.SetWiredProxy(wiredProxyCfg);
                    }
                    networkBld.AddWiredIPv4(iPV4ConfigBld.Build());
                }
            }
            // WifiNetwork
            var wifiNetworks = mailboxData.GetWifiNetworks();
            // With the null-conditional, a null list compares as false, so null and empty both
            // skip the loop.
            if (wifiNetworks?.Count > 0)
            {
                foreach (var wifiNetwork in wifiNetworks)
                {
                    var wifiNetworkBld = MailboxProtobuf.WifiNetwork.CreateBuilder();

                    wifiNetworkBld.SetSSID(wifiNetwork.SSID);
                    // The password is encrypted and written only when the exclusion flag is off
                    // and the text is non-empty; InitFromByteArray checks the same flag before
                    // decrypting.
                    if (!ShouldExcludePrivateFieldsFromSave && !string.IsNullOrEmpty(wifiNetwork.Password))
                    {
                        var pwd = ByteString.CopyFrom(EncryptString(wifiNetwork.Password));
                        wifiNetworkBld.SetPassword(pwd);
                    }
                    if (!string.IsNullOrEmpty(wifiNetwork.User))
                    {
                        wifiNetworkBld.SetUserName(wifiNetwork.User);
                    }
                    // ConvertWifiSecurityWin2Proto logs any unmapped value and saves it as
                    // WPA2PSK.
                    wifiNetworkBld.SetSecurity(ConvertWifiSecurityWin2Proto(wifiNetwork.Security));
                    wifiNetworkBld.SetAutoConnect(wifiNetwork.AutoConnect);
                    wifiNetworkBld.SetIsHidden(wifiNetwork.IsHidden);
                    ProxyConfig wifiProxyCfg;
                    if (this.ConvertProxyToBytes(wifiNetwork.WifiProxy, out wifiProxyCfg))
                    {
                        wifiNetworkBld.SetWifiProxy(wifiProxyCfg);
                    }
                    networkBld.AddWIFIConnection(wifiNetworkBld.Build());
                }
            }

            // NetConfig is set even when both the wired and Wi-Fi lists are empty.
            NetworkConfig networkConfig = networkBld.Build();
            mailboxBld.SetNetConfig(networkConfig);

            // SOSRepairSessionInfo
            var sosRepairBld = SosRepairSessionInfo.CreateBuilder();
            sosRepairBld.Repairsessionid = mailboxData.GetSOSRepairSessionID();
            sosRepairBld.Repairtimestamp = mailboxData.GetSOSRepairTimeStamp();
            sosRepairBld.Repairattempts = mailboxData.GetSOSRepairAttempts();
            // CovertRepairStatusWin2Proto saves any unnamed status as Notstarted.
            sosRepairBld.Repairstatus = CovertRepairStatusWin2Proto(mailboxData.GetSOSRepairStatus());
            sosRepairBld.Lastpassedrepairid = mailboxData.GetLastPassedRepairSessionID();
            mailboxBld.SetSosRepairSessionInfo(sosRepairBld.Build());

            // MainOSProfile
            var windowsVersionBld = WindowsVersion.CreateBuilder();
            // GetWinVersion is dereferenced directly, so the mailbox must already hold a version
            // before it is saved.
            var winVersion = mailboxData.GetWinVersion();
            windowsVersionBld.ProductName = winVersion.ProductName;
            windowsVersionBld.CurrentVersion = winVersion.CurrentVersion;
            windowsVersionBld.CurrentBuildNumber = winVersion.CurrentBuildNumber;
            windowsVersionBld.EditionID = winVersion.EditionID;
            windowsVersionBld.PathName = winVersion.PathName;
            windowsVersionBld.SystemRoot = winVersion.SystemRoot;
            windowsVersionBld.CurrentMajorVersion = winVersion.CurrentMajorVersion;
            windowsVersionBld.CurrentMinorVersion = winVersion.CurrentMinorVersion;
            windowsVersionBld.OsName = winVersion.OSName;

            var timeZoneBld = TimeZoneInformation.CreateBuilder();
            // GenSerializedString turns the whole time zone into one string, which
            // FromSerializedString parses again on load.
            timeZoneBld.SetSerializedData(TimeZoneSARemediation.GenSerializedString(mailboxData.GetTimeZone()));

            var hostName = mailboxData.GetHostName();
            // A null host name becomes an empty string because the builder's string setters reject
            // null; on load the empty string comes back rather than null.
            if (hostName == null)
            {
                hostName = String.Empty;
            }
            var locale = mailboxData.GetLocale();
            var isWinREDisabledByRepair = mailboxData.IsWinREDisabledByRepair();

            MainOSProfile.Builder mainOSProfileBld = MainOSProfile.CreateBuilder();
            mainOSProfileBld.WinVersion = windowsVersionBld.Build();
            mainOSProfileBld.TimeZone = timeZoneBld.Build();
            mainOSProfileBld.SetHostName(hostName);
            mainOSProfileBld.SetLocale(locale);
            mainOSProfileBld.SetIsWinREDisabledByRepair(isWinREDisabledByRepair);
            mailboxBld.MainOSProfile = mainOSProfileBld.Build();

            // UserPreferences
            var winUsers = mailboxData.GetWindowsUsers();
            if (winUsers != null && 0 < winUsers.Count)
            {
                foreach (var winUser in winUsers)
                {
                    // Exclude Password for AcctType=Local
                    WindowsUserSettings userToDisk = winUser;
                    // With the exclusion flag on, a local account is saved from a copy whose
                    // password is empty, and the caller's WindowsUserSettings is left unchanged.
                    // Example: a local user with password "p" is saved with an empty CredHashCode,
                    // because EncryptString("") returns null and getPBUser stores an empty string
                    // for it.
                    if (ShouldExcludePrivateFieldsFromSave && winUser.AccountInfo.GetAcctType() == AccountType.Local)
                    {
                        LogWrapper.Logger.Debug("Empty password for user name: " + winUser.DisplayName);
                        var pwdAccinfo = winUser.AccountInfo as WinAcctLocal;
                        // An account that reports Local but is not a WinAcctLocal is saved from
                        // the original settings unchanged.
                        if (pwdAccinfo != null)
                        {
                            var pwdEmptiedAcctInfo = new WinAcctLocal(pwdAccinfo.UserName, "", "");
                            userToDisk = new WindowsUserSettings(winUser.SID, winUser.DisplayName, winUser.LocalUserName,
                                winUser.SOSRole, winUser.KeyBoard, winUser.Language, pwdEmptiedAcctInfo);
                        }
                    }
                    // getPBUser returns null only when AccountInfo is null, and such users are
                    // left out of the message.
                    UserPreference userPB = getPBUser(userToDisk);
                    if (userPB != null)
                    {
                        mailboxBld.AddUserPreferences(userPB);
                    }
                }
            }

            var chatSettingWin = mailboxData.GetChatSettings();
            if (chatSettingWin != null)
            {
                // Whitespace-only tokens and URLs count as absent and are not written.
                if (!string.IsNullOrWhiteSpace(chatSettingWin.ChatContinuityToken))
                {
                    var chatContinuityToken = ByteString.CopyFrom(EncryptString(chatSettingWin.ChatContinuityToken));
                    mailboxBld.SetChatContinuityToken(chatContinuityToken);
                }
                if (!string.IsNullOrWhiteSpace(chatSettingWin.ChatSpecURL))
                {
                    mailboxBld.SetChatSpecURL(chatSettingWin.ChatSpecURL);
                }
            }
            var webPortalURL = mailboxData.GetWebPortalURL();
            if (!string.IsNullOrWhiteSpace(webPortalURL))
            {
                mailboxBld.SetWebportalURL(webPortalURL); // set data only if it is not null, otherwise, builder exception on some platform
            }
            var maRefreshToken = mailboxData.GetMyAccountRefreshToken();
            if (!string.IsNullOrWhiteSpace(maRefreshToken))
            {
                // A blank refresh token leaves the field unset; on load an empty byte string then
                // gives DecryptString an empty array, and it stores null.
                var myAcctRefreshToken = ByteString.CopyFrom(EncryptString(maRefreshToken));
                mailboxBld.SetMyAccountRefreshToken(myAcctRefreshToken);
            }
            var ddvAlterCodes = mailboxData.GetDDVAlterCodes();
            if (ddvAlterCodes != null && 0 < ddvAlterCodes.Count)
            {
                mailboxBld.AddRangeDDVAlterCodes(ddvAlterCodes);
            }
            var sosReasonCodes = mailboxData.GetSOSReasonCodes();
            if (sosReasonCodes != null && 0 < sosReasonCodes.Count)
            {
                mailboxBld.AddRangeSOSReasonCodes(sosReasonCodes);
            }

            // The MiscFlags message is set even when all three members are at their defaults, and
            // unset members read back as false and zero.
            MiscFlags.Builder miscFlagsBld = MiscFlags.CreateBuilder();
            if (mailboxData.IsRAIDEnabled()) // Optional Filed, only set when it is true
            {
                miscFlagsBld.IsRaidActivated = true;
            }
            if (mailboxData.IsUsingSoftwareBasedEncryption()) // Optional Filed, only set when it is true
            {
                miscFlagsBld.IsSoftBasedEncryptionUsed = true;
            }
            UInt32 dbarStatus = mailboxData.GetDBarLastStatus();
            if (dbarStatus != 0)  // Optional Filed, only set when it is not zero
            {
                miscFlagsBld.DBarStatusCode = dbarStatus;
            }
            mailboxBld.SetMiscFlags(miscFlagsBld.Build());
            // User msg
            var userActivityLogPath = mailboxData.GetUserActivityLogPath();
            if (!string.IsNullOrWhiteSpace(userActivityLogPath)) // not set to empty rather than null, otherwise, builder exception on some platform
            {
                mailboxBld.SetUserActivityLogPath(userActivityLogPath);
            }
            // Both EULA flags and RequireEnableBL are written in every case, including false.
            bool bAccepted = mailboxData.HasUserAcceptedEULA();
            mailboxBld.SetHasUserAcceptedEULA(bAccepted);

            bool bEulaAccepted = mailboxData.IsSAEulaAccepted();
            mailboxBld.SetIsSAEulaAccepted(bEulaAccepted);

            // Heartbeat message
            string hashStr = mailboxData.GetHeartbeatMsgHash();
            if (!string.IsNullOrWhiteSpace(hashStr))
            {
                mailboxBld.SetHeartbeatMsgHash(hashStr);
            }
            // ABR collection log
            string logNum = mailboxData.GetDiagsLogNumber();
            // Unlike most strings here, the diags log number is written when empty or whitespace
            // and skipped only when null.
            if (logNum != null)
            {
                mailboxBld.SetDiagsLogNumber(logNum);
            }

            bool requireEnableBL = mailboxData.GetRequireEnableBL();
            mailboxBld.SetRequireEnableBL(requireEnableBL);

            // RemoteLogInformation for temp remote Logs Request
            string remoteLogRequestId = mailboxData.GetRemoteLogRequestID();
            // Blank request IDs and warranty dates are skipped like the other optional strings.
            if (!string.IsNullOrWhiteSpace(remoteLogRequestId))
            {
                mailboxBld.SetRemoteLogRequestID(remoteLogRequestId);
            }
            string warrantyEndDate = mailboxData.GetWarrantyEndDate();
            if (!string.IsNullOrWhiteSpace(warrantyEndDate))
            {
                mailboxBld.SetWarrantyEndDate(warrantyEndDate);
            }

            // Serialize
            byte[] mailbox = null;
            try
            {
                // Build throws when a required field is missing; the catch logs any failure and
                // returns null, so callers must handle a null result.
                mailbox = mailboxBld.Build().ToByteArray();
            }
            catch (Exception e)
            {
                mailbox = null;
                LogWrapper.Logger.Fatal("mailboxBld.Build().ToByteArray() failed. Exception:" + e);
            }
            return mailbox;
        }

        /// <summary>
        /// Maps each of the five named statuses across; any other value falls back to Notstarted
        /// without a log.
        /// </summary>
        static private MailboxProtobuf.SosRepairStatus CovertRepairStatusWin2Proto(SosRepairStatus repairStatus)
        {
            MailboxProtobuf.SosRepairStatus repairStatusProto;
            switch (repairStatus)
            {
                case SosRepairStatus.Notstarted:
                    repairStatusProto = MailboxProtobuf.SosRepairStatus.Notstarted;
                    break;
                case SosRepairStatus.Passed:
                    repairStatusProto = MailboxProtobuf.SosRepairStatus.Passed;
                    break;
                case SosRepairStatus.Inprogress:
                    repairStatusProto = MailboxProtobuf.SosRepairStatus.Inprogress;
                    break;
                case SosRepairStatus.Failed:
                    repairStatusProto = MailboxProtobuf.SosRepairStatus.Failed;
                    break;
                case SosRepairStatus.Canceled:
                    repairStatusProto = MailboxProtobuf.SosRepairStatus.Canceled;
                    break;
                default:
                    repairStatusProto = MailboxProtobuf.SosRepairStatus.Notstarted;
                    break;
            }
            return repairStatusProto;
        }

        /// <summary>
        /// Same mapping in reverse, also falling back to Notstarted without a log.
        /// </summary>
        static private SosRepairStatus CovertRepairStatusProto2Win(MailboxProtobuf.SosRepairStatus repairStatus)
        {
            SosRepairStatus repairStatusWin;
            switch (repairStatus)
            {
                case MailboxProtobuf.SosRepairStatus.Notstarted:
                    repairStatusWin = SosRepairStatus.Notstarted;
                    break;
                case MailboxProtobuf.SosRepairStatus.Passed:
                    repairStatusWin = SosRepairStatus.Passed;
                    break;
                case MailboxProtobuf.SosRepairStatus.Inprogress:
                    repairStatusWin = SosRepairStatus.Inprogress;
                    break;
                case MailboxProtobuf.SosRepairStatus.Failed:
                    repairStatusWin = SosRepairStatus.Failed;
                    break;
                case MailboxProtobuf.SosRepairStatus.Canceled:
                    repairStatusWin = SosRepairStatus.Canceled;
                    break;
                default:
                    repairStatusWin = SosRepairStatus.Notstarted;
                    break;
            }
            return repairStatusWin;
        }

        /// <summary>
        /// Returns null for null or empty input without touching the cipher, so callers must allow
        /// for null. The cipher is the MBoxCipher.GetInstance object cast to BaseCipher, the same
        /// source DecryptString uses.
        /// </summary>
        static private byte[] EncryptString(string plainText)
        {
            if (!Utils.IsReleaseBuild()) LogWrapper.Logger.Debug("Enter into GProtoBufferPersistableMailbox.EncryptString");
            byte[] encryptedBytes = null;
            if (!string.IsNullOrEmpty(plainText)) // service can have empty string as encryption result
            {
                var cypher = (CryptoUtilities.BaseCipher)MBoxCipher.GetInstance();
                encryptedBytes = cypher.Encrypt(plainText);
                if (!Utils.IsReleaseBuild()) LogWrapper.Logger.DebugIf(encryptedBytes != null, "GProtoBufferPersistableMailbox.EncryptString Encrypt() failed!");
                LogWrapper.Logger.FatalIf(encryptedBytes != null, "GProtoBufferPersistableMailbox.EncryptString Encrypt() failed!");
            }
            return encryptedBytes;
        }

        /// <summary>
        /// Returns true with a null string for null or empty input, since an empty saved value
        /// stands for no value; returns false when the cipher returns null or throws, and
        /// decryptedString is null on every failure.
        /// </summary>
        static private bool DecryptString(byte[] encryptedBytes, out string decryptedString)
        {
            bool bOK = false;
            decryptedString = null;
            if (encryptedBytes != null && 0 < encryptedBytes.Length)
            {
                try
                {
                    var cypher = (CryptoUtilities.BaseCipher)MBoxCipher.GetInstance();
                    var decripted = cypher.Decrypt(encryptedBytes);
                    LogWrapper.Logger.FatalIf(decripted != null, "GProtoBufferPersistableMailbox.DecryptString DecryptData() failed!");
                    if (decripted != null)
                    {
                        decryptedString = UTF8Encoding.UTF8.GetString(decripted);
                        bOK = true;
                    }
                }
                catch (Exception e)
                {
                    // The exception text goes only to the debug log outside release builds; the
                    // fatal message written in every build leaves it out.
                    if (!Utils.IsReleaseBuild()) LogWrapper.Logger.Debug("GProtoBufferPersistableMailbox.DecryptString failed with Exception: " + e);
                    LogWrapper.Logger.Fatal("GProtoBufferPersistableMailbox.DecryptString failed with Exception!");
                }
            }
            else
            {
                // service can store password as empty string. Saved as zero length array
                bOK = true;
            }
            return bOK;
        }

        /// <summary>
        /// Admin, User and Guest map one to one; any other value is logged and saved as Guest.
        /// </summary>
        private static MailboxProtobuf.UserRole ConvertRoleWin2Proto(UserRole roleWin)
        {
            MailboxProtobuf.UserRole roleProto;
            switch (roleWin)
            {
                case UserRole.Admin:
                    roleProto = MailboxProtobuf.UserRole.Admin;
                    break;
                case UserRole.User:
                    roleProto = MailboxProtobuf.UserRole.User;
                    break;
                case UserRole.Guest:
                    roleProto = MailboxProtobuf.UserRole.Guest;
                    break;
                default:
                    LogWrapper.Logger.Fatal("ConvertRoleWin2Proto failed. roleWin:" + roleWin);
                    roleProto = MailboxProtobuf.UserRole.Guest;
                    break;
            }
            return roleProto;
        }

        /// <summary>
        /// Unlike the save direction, an unknown stored role becomes UserRole.Invalid rather than
        /// Guest, after a fatal log.
        /// </summary>
        private static UserRole ConvertRoleProto2Win(MailboxProtobuf.UserRole rolePB)
        {
            UserRole roleWin;
            switch (rolePB)
            {
                case MailboxProtobuf.UserRole.Admin:
                    roleWin = UserRole.Admin;
                    break;
                case MailboxProtobuf.UserRole.User:
                    roleWin = UserRole.User;
                    break;
                case MailboxProtobuf.UserRole.Guest:
                    roleWin = UserRole.Guest;
                    break;
                default:
                    LogWrapper.Logger.Fatal("ConvertRoleProto2Win failed. roleWin:" + rolePB);
                    roleWin = UserRole.Invalid;
                    break;
            }
            return roleWin;
        }

        /// <summary>
        /// Both this and ConvertSecurityProto2Win fall back to WPA2PSK, so an unmapped value is
        /// WPA2PSK after a save and reload.
        /// </summary>
        private static MailboxProtobuf.WifiSecurity ConvertWifiSecurityWin2Proto(WifiSecurity secWin)
        {
            MailboxProtobuf.WifiSecurity secPB;// default
            switch (secWin)
            {
                case WifiSecurity.None:
                    secPB = MailboxProtobuf.WifiSecurity.None;
                    break;
                case WifiSecurity.WEP:
                    secPB = MailboxProtobuf.WifiSecurity.WEP;
                    break;
                case WifiSecurity.WPA2PSK:
                    secPB = MailboxProtobuf.WifiSecurity.WPA2PSK;
                    break;
                case WifiSecurity.WPAPSK:
                    secPB = MailboxProtobuf.WifiSecurity.WPAPSK;
                    break;
                default:
                    LogWrapper.Logger.Fatal("ConvertWifiSecurityWin2Proto failed. secWin:" + secWin);
                    secPB = MailboxProtobuf.WifiSecurity.WPA2PSK;
                    break;
            }
            return secPB;
        }

        private static WifiSecurity ConvertSecurityProto2Win(MailboxProtobuf.WifiSecurity secPB)
        {
            WifiSecurity secWin;
            switch (secPB)
            {
                case MailboxProtobuf.WifiSecurity.None:
                    secWin = WifiSecurity.None;
                    break;
                case MailboxProtobuf.WifiSecurity.WEP:
                    secWin = WifiSecurity.WEP;
                    break;
                case MailboxProtobuf.WifiSecurity.WPA2PSK:
                    secWin = WifiSecurity.WPA2PSK;
                    break;
                case MailboxProtobuf.WifiSecurity.WPAPSK:
                    secWin = WifiSecurity.WPAPSK;
                    break;
                default:
                    LogWrapper.Logger.Fatal("ConvertSecurityProto2Win failed. secPB:" + secPB);
                    secWin = WifiSecurity.WPA2PSK;
                    break;
            }
            return secWin;
        }

        /// <summary>
        /// Local accounts store the password encrypted and then Base64-encoded in CredHashCode; MSA
        /// accounts store email and ID; any other type is written as Unknown with no account
        /// sub-message, and getWinUser drops such users on load.
        /// </summary>
        private static UserPreference getPBUser(WindowsUserSettings userWin)
        {
            if (userWin.AccountInfo == null)
            {
                LogWrapper.Logger.Fatal("getPBUser() userWin.AccountInfo is null!");
                return null;
            }
            /// map from win to PB and write to messageBuilder
            UserPreference.Builder userPBBld = UserPreference.CreateBuilder();
            MailboxProtobuf.AcctType acctTypePB;
            AccountType acctTypeWin = userWin.AccountInfo.GetAcctType();
            switch (acctTypeWin)
            {
                case AccountType.Local:
                    acctTypePB = MailboxProtobuf.AcctType.Local;
                    AcctLocal.Builder acctLocalBld = new AcctLocal.Builder();
                    var localAccInfo = userWin.AccountInfo as WinAcctLocal;
                    try
                    {
                        if (localAccInfo != null)
                        {
                            byte[] cipherPwd = EncryptString(localAccInfo.Password);
                            // A null cipher result from an empty password is stored as an empty
                            // CredHashCode; on load Convert.FromBase64String of that gives an
                            // empty array, which DecryptString accepts as no password.
                            string cipherPwdString = string.Empty;
                            if (null != cipherPwd)
                            {
                                cipherPwdString = Convert.ToBase64String(cipherPwd);
                            }
                            acctLocalBld.SetCredHashCode(cipherPwdString);
                            // AcctLocal is attached only when the account object is a WinAcctLocal
                            // and encryption did not throw.
                            userPBBld.SetAcctLocal(acctLocalBld.Build());
                        }
                    }
                    catch (Exception e)
                    {
                        // Exception detail is logged only outside release builds.
                        if (Utils.IsReleaseBuild())
                        {
                            LogWrapper.Logger.Fatal("Encrypt credhashcode throw a exception.");
                        }
                        else
                        {
                            LogWrapper.Logger.Fatal("Encrypt credhashcode throw a exception." + e.ToString());
                        }
                    }
                    break;

                case AccountType.MSA:
                    acctTypePB = MailboxProtobuf.AcctType.MSA;
                    var msaAcctBld = new AcctMSA.Builder();
                    var msaAccInfo = userWin.AccountInfo as WinAcctMSA;
                    if (msaAccInfo != null)
                    {
                        msaAcctBld.SetEmail(msaAccInfo.Email);
                        msaAcctBld.SetID(msaAccInfo.ID);
                    }
                    // AcctMSA is set even when the cast fails, and then carries no email or ID.
                    userPBBld.SetAcctMSA(msaAcctBld.Build());
                    break;

                default:
                    LogWrapper.Logger.Fatal("getPBUser() failed. acctTypeWin:" + acctTypeWin);
                    acctTypePB = MailboxProtobuf.AcctType.Unknown;
                    break;
            }

            // These common fields are set after the switch for every account type, including the
            // Unknown fallback.
            userPBBld.SetAcctType(acctTypePB);
            userPBBld.SetSID(userWin.SID);
            userPBBld.SetDisplayName(userWin.DisplayName);
            userPBBld.SetLocalUserName(userWin.LocalUserName);
            var roleBroto = ConvertRoleWin2Proto(userWin.SOSRole);
            userPBBld.SetRole(roleBroto);

            userPBBld.SetKeyboard(userWin.KeyBoard);
            userPBBld.SetLanguage(userWin.Language);
            return userPBBld.Build();
        }

        /// <summary>
        /// Returns null whenever no account object could be built: an unknown type, a missing
        /// sub-message, or an exception while decoding the Local credential; InitFromByteArray
        /// skips null users.
        /// </summary>
        private static WindowsUserSettings getWinUser(UserPreference userPB)
        {
            WindowsUserSettings userWin = null;
            IAccountInfo acctInfoWin = null;
            switch (userPB.AcctType)
            {
                case MailboxProtobuf.AcctType.Local:
                    {
                        if (userPB.AcctLocal != null)
                        {
                            try
                            {
                                string decodedString = "";
                                // Invalid Base64 throws FormatException, which the catch below
                                // logs, leaving the user unbuilt. A decryption failure only logs,
                                // and the user is kept with a null password unless the exclusion
                                // flag replaces it with an empty one.
                                if (!DecryptString(Convert.FromBase64String(userPB.AcctLocal.CredHashCode), out decodedString))
                                {
                                    LogWrapper.Logger.Fatal("Decrypt credHashcode fail.");
                                }
                                // when saving keep license, exclude password
                                // make sure we have password when loading mailbox for license
                                if (ShouldExcludePrivateFieldsFromSave)
                                {
                                    decodedString = "";
                                }
                                acctInfoWin = new WinAcctLocal(userPB.LocalUserName, decodedString, null);
                            }
                            catch (Exception e)
                            {
                                if (Utils.IsReleaseBuild())
                                {
                                    LogWrapper.Logger.Fatal("Decrypt hash code throw a exception.");
                                }
                                else
                                {
                                    LogWrapper.Logger.Fatal("Decrypt hash code throw a exception." + e.ToString());
                                }
                            }
                        }
                        else
                        {
                            LogWrapper.Logger.Fatal("getWinUser() failed. AcctLocal is null for AcctType.Local");
                        }
                    }
                    break;

                case MailboxProtobuf.AcctType.MSA:
                    if (userPB.AcctMSA != null)
                    {
                        acctInfoWin = new WinAcctMSA(userPB.AcctMSA.Email, userPB.AcctMSA.ID);
                    }
                    else
                    {
                        LogWrapper.Logger.Fatal("getWinUser() failed. AcctMSA is null for AcctType.MSA");
                    }
                    break;

                default:
                    LogWrapper.Logger.Fatal("getWinUser() failed. Unknown acctTypePB:" + userPB.AcctType);
                    break;
            }

            if (acctInfoWin != null)
            {
                // The role goes through ConvertRoleProto2Win, so an unknown stored role arrives as
                // UserRole.Invalid on the loaded user.
                userWin = new WindowsUserSettings(userPB.SID, userPB.DisplayName, userPB.LocalUserName, ConvertRoleProto2Win(userPB.Role),
                    userPB.Keyboard, userPB.Language, acctInfoWin);
            }
            return userWin;
        }

        /// <summary>
        /// Overload of ConvertRoleProto2Win chosen by the AcctType parameter type; it maps Local
        /// and MSA and returns Unkonwn, after a fatal log, for anything else.
        /// </summary>
        private static AccountType ConvertRoleProto2Win(MailboxProtobuf.AcctType acctTypePB)
        {
            AccountType acctTypeWin;
            switch (acctTypePB)
            {
                case MailboxProtobuf.AcctType.Local:
                    acctTypeWin = AccountType.Local;
                    break;
                case MailboxProtobuf.AcctType.MSA:
                    acctTypeWin = AccountType.MSA;
                    break;
                default:
                    LogWrapper.Logger.Fatal("ConvertRoleProto2Win failed. acctTypePB:" + acctTypePB);
                    acctTypeWin = AccountType.Unkonwn;
                    break;
            }
            return acctTypeWin;
        }

    }
}
