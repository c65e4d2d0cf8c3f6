/*
 * Holds default settings as public instance fields, so each GlobalVar object gets its own copy:
 * the Java class and service identity, the log folder name, and JVM DLL paths relative to a JDK or
 * JRE folder.
 */
namespace KWGService
{
    public class GlobalVar
    {
        public string JavaClass = "com/norvalin/gateway/server/WindowsMain";
        public int ShutdownTimeout = 20000;
        public string LogDirName = "log";
        public string NorvalinEdition = "Enterprise";
        public string NorvalinVersion = "5.1.4";
        public string ServiceName = "NorvalinGateway514x64Service";
        public string JDK_SERVER_JVM_DLL_PATH = @"jre\bin\server\jvm.dll";
        public string JDK_CLIENT_JVM_DLL_PATH = @"jre\bin\client\jvm.dll";
        public string JRE_SERVER_JVM_DLL_PATH = @"bin\server\jvm.dll";
        public string JRE_CLIENT_JVM_DLL_PATH = @"bin\client\jvm.dll";
        public int RC_FILE_NOT_FOUND = 1;
        /// <summary>
        /// Left at the int default of 0.
        /// </summary>
        public int RC_FILE_FOUND;
    }
}
