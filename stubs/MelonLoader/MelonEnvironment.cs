// Stand-in for MelonLoader's MelonEnvironment: where the user-data folder is. Here it is a setting:
// the STATIONSHIP_USERDATA environment variable, else "UserData" under the working folder.
using System;
using System.IO;

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("STATIONSHIP_USERDATA");
                if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Directory.GetCurrentDirectory(), "UserData");
                dir = Path.GetFullPath(dir);
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }
}
