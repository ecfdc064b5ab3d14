/*
 * Holds the application's user settings in memory and persists them as an XML file through
 * DataContractSerializer. The constructor fills SettingsData with defaults. Deserialize then
 * replaces it with the file's contents when the file exists and reads cleanly, and InitDataMembers
 * fills in members missing from older files so that Users and the nullable flags are not null
 * afterwards. The user and device methods edit the shared Data graph in place, rebuilding the
 * fixed-size arrays through lists. Apart from ClearUserDevices they do not write to disk, so
 * callers must call Serialize to persist changes.
 */
namespace GUI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using System.Runtime.Serialization;
    using System.Xml;
    using System.IO;
    using System.Windows;

    #region Data Contracts

    /// <summary>
    /// Each data contract uses an empty namespace, so the XML elements carry no namespace and the
    /// Name values given here are the element names read and written.
    /// </summary>
    [DataContract(Name = "UserDevice", Namespace = "")]
    public class UserDevice
    {
        [DataMember(Name = "Id")]
        public string Id { get; set; }

        [DataMember(Name = "DeviceName")]
        public string DeviceName { get; set; }

        /// <summary>
        /// Stays null until UpdateLastSyncDate stamps the device with the local time.
        /// </summary>
        [DataMember(Name = "LastSyncDate")]
        public DateTime? LastSyncDate { get; set; }
    }

    [DataContract(Name = "User", Namespace = "")]
    public class User
    {
        [DataMember(Name = "Email")]
        public string Email { get; set; }

        [DataMember(Name = "Username")]
        public string Username { get; set; }

        /// <summary>
        /// Written as UserKey although the property is spelled Userkey; the element name, not the
        /// property name, has to match the file.
        /// </summary>
        [DataMember(Name = "UserKey")]
        public string Userkey { get; set; }

        [DataMember(Name = "Devices")]
        public UserDevice[] Devices { get; set; }
    }

    [DataContract(Name = "SettingsData", Namespace = "")]
    public class SettingsData
    {      
        /// <summary>
        /// Each server has a capitalized and a lowercase member with the same value, so a settings
        /// file may spell either form and still read as the same server.
        /// </summary>
        public enum ServerEnum
        {
            [EnumMember] Nightly        = 0,
            [EnumMember] nightly        = 0,
            [EnumMember] Testing        = 1,
            [EnumMember] testing        = 1,
            [EnumMember] Production     = 2,
            [EnumMember] production     = 2,
            [EnumMember] Partner        = 3,
            [EnumMember] partner        = 3,
            [EnumMember] Preprod        = 4,
            [EnumMember] preprod        = 4,
            [EnumMember] Localhost      = 5,
            [EnumMember] localhost      = 5,
            [EnumMember] ExternalTest   = 6,
            [EnumMember] externaltest   = 6,
            [EnumMember] Development    = 7,
            [EnumMember] development    = 7
        }

        [DataMember(Name = "OpenMovescountWhenMovesSent")]
        public bool OpenMovescountWhenMovesSent { get; set; }

        [DataMember(Name = "Autostart")]
        public bool Autostart { get; set; }

        [DataMember(Name = "Language")]
        public string Language { get; set; }

        [DataMember(Name = "Server")]
        public ServerEnum? Server { get; set; }

        [DataMember(Name = "SyncTime")]
        public bool? SyncTime { get; set; }

        [DataMember(Name = "WindowPosition")]
        public Point? WindowPosition { get; set; }

        [DataMember(Name = "ShowInstructions")]
        public bool? ShowInstructions { get; set; }

        /// <summary>
        /// InitDataMembers replaces a missing value with an empty array, so the user methods index
        /// and enumerate it without null checks.
        /// </summary>
        [DataMember(Name = "Users")]
        public User[] Users { get; set; }
    }

    #endregion Data Contracts

    public class Settings
    {
        /// <summary>
        /// Deserialize replaces this object as a whole, so a reference to the earlier SettingsData
        /// held elsewhere does not see the loaded values.
        /// </summary>
        public SettingsData Data { get; set; }

        public Settings (string path)
        {
            // The path is concatenated without a separator, so it must end with one: "C:\App\"
            // gives "C:\App\Settings.xml".
            _filename = string.Format("{0}Settings.xml", path);
            // These defaults survive only when no file is read; a loaded file replaces the whole
            // object, and a non-nullable bool missing from it, such as Autostart, reads as false.
            Data = new SettingsData {
                OpenMovescountWhenMovesSent = false,
                Autostart                   = true,
                SyncTime                    = true,
                ShowInstructions            = true
            };
            // Runs before Deserialize so Data is complete even when the file is absent, because
            // that path returns without calling it.
            InitDataMembers();
            Deserialize();
        }

        public void AddUserDevice(string email, string userName, string userKey, string deviceId, string deviceName)
        { 
            if(email == null) throw new ArgumentNullException("email");
            if(deviceId == null) throw new ArgumentNullException("deviceId");
            if(deviceName == null) throw new ArgumentNullException("deviceName");
            
            // Users are matched by exact, case-sensitive email; SingleOrDefault throws
            // InvalidOperationException if two users share the email.
            User user = Data.Users.SingleOrDefault(u => u.Email == email);
            if(user == null)
            {
                // A new user starts with an empty device array; for an existing user the userName
                // passed in is not applied.
                user = new User { Email = email, Userkey = userKey, Username = userName, Devices = new UserDevice[0] };
                List<User> users = Data.Users.ToList();
                users.Add(user);
                Data.Users = users.ToArray();
            }
            if(user.Devices == null) user.Devices = new UserDevice[0];

            // A device id that is already known is left as it is, keeping its stored name; only a
            // new id is appended.
            var device = user.Devices.SingleOrDefault(d => d.Id == deviceId);
            if(device == null)
            {
                List<UserDevice> devices = user.Devices.ToList();
                devices.Add(new UserDevice { Id = deviceId, DeviceName = deviceName });
                user.Devices = devices.ToArray();
            }

            // The key is refreshed on every call, so an existing user's stored key follows the
            // latest value passed in.
            if(user.Userkey != userKey) user.Userkey = userKey;
        }

        public void RemoveUserDevice(string deviceId)
        {
            if(deviceId == null) throw new ArgumentNullException("deviceId");

            // Only the first matching device is removed, from the first user that has it; the user
            // entry stays even when its device list becomes empty.
            for(int i = 0; i < Data.Users.Length; ++i)
            {
                if(Data.Users[i].Devices != null)
                {
                    var device = Data.Users[i].Devices.SingleOrDefault(d => d.Id == deviceId);
                    if(device != null)
                    {
                        List<UserDevice> devices = Data.Users[i].Devices.ToList();
                        devices.Remove(device);
                        Data.Users[i].Devices = devices.ToArray();
                        return;
                    }
                }
            }
        }      

        public User GetUser(string deviceId)
        {
            // A null or empty id selects the first user, but only if that user has a device array;
            // otherwise the loop searches for a device whose Id equals the given value, returning
            // null when none does.
            if(string.IsNullOrEmpty(deviceId) && Data.Users.Any() && Data.Users[0].Devices != null)
            {
                return Data.Users[0];
            }

            for (int i = 0; i < Data.Users.Length; ++i)
            {
                if(Data.Users[i].Devices != null)
                {
                    var device = Data.Users[i].Devices.SingleOrDefault(d => d.Id == deviceId);
                    if (device != null)
                    {
                        return Data.Users[i];
                    }
                }
            }
            return null;
        }

        public void UpdateLastSyncDate(string deviceId, string deviceName)
        {
            for (int i = 0; i < Data.Users.Length; ++i)
            {
                if (Data.Users[i].Devices != null)
                {
                    // Unlike the other lookups, FirstOrDefault tolerates duplicate ids and updates
                    // the first match. An unknown id changes nothing, and the change stays in
                    // memory until Serialize.
                    var device = Data.Users[i].Devices.FirstOrDefault(d => d.Id == deviceId);
                    if(device != null)
                    {
                        device.LastSyncDate = DateTime.Now;
                        device.DeviceName = deviceName;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps every user and their keys but empties all device lists, then writes the file at
        /// once.
        /// </summary>
        public void ClearUserDevices()
        {
            for(int i = 0; i < Data.Users.Length; ++i)
            {
                Data.Users[i].Devices = new UserDevice[0];
            }
            Serialize();
        }

        public void Serialize()
        {
            // FileMode.Create truncates an existing file, so the whole settings graph is rewritten
            // each time; IO errors propagate to the caller.
            using (FileStream stream = new FileStream(_filename, FileMode.Create, FileAccess.Write))
            {
                DataContractSerializer dcs = new DataContractSerializer(typeof(SettingsData));
                dcs.WriteObject(stream, Data);
            }
        }

        public void Deserialize()
        {
            // A missing file leaves the current Data as it is and skips InitDataMembers, relying
            // on the constructor having already run it.
            if(!File.Exists(_filename))
            {
                return;
            }

            try
            {
                // verifyObjectName is true, so the root element must be SettingsData in no
                // namespace; the reader uses the default XmlDictionaryReaderQuotas limits.
                using (var reader = new FileStream(_filename, FileMode.Open))
                using (var dictionaryReader = XmlDictionaryReader.CreateTextReader(reader, new XmlDictionaryReaderQuotas()))
                {
                    DataContractSerializer dataContractSerializer = new DataContractSerializer(typeof(SettingsData));
                    Data = (SettingsData)dataContractSerializer.ReadObject(dictionaryReader, true);
                }
            }
            catch(Exception)
            {
                // Settings file may be corrupt
            }
            // Runs after both a successful read and a swallowed failure; on failure Data keeps its
            // earlier contents, so the application continues with the previous or default
            // settings.
            InitDataMembers();
        }

        private void InitDataMembers()
        {
            // Set default for older settings files
            if(string.IsNullOrEmpty(Data.Language)) Data.Language = "English";
            if(!Data.Server.HasValue) Data.Server = SettingsData.ServerEnum.Production;
            if(Data.SyncTime == null) Data.SyncTime = true;
            if(Data.ShowInstructions == null) Data.ShowInstructions = true;
            if(Data.Users == null) Data.Users = new User[0];
        }

        private string _filename;
    }
}
