// Stand-in for the Windows registry (Microsoft.Win32.Registry), compiled in only when the build is
// not on Windows. The folder named by STUB_REGISTRY stands for HKEY_LOCAL_MACHINE: a key is a
// subfolder, a value is a file whose text is the value.

namespace Microsoft.Win32
{
    public static class Registry
    {
        public static RegistryKey LocalMachine => new(Environment.GetEnvironmentVariable("STUB_REGISTRY"));
    }

    public class RegistryKey
    {
        private readonly string _folder;

        internal RegistryKey(string folder)
        {
            _folder = folder;
        }

        public RegistryKey OpenSubKey(string name)
        {
            if (string.IsNullOrEmpty(_folder))
                return null;
            var folder = Path.Combine(name.Split('\\', StringSplitOptions.RemoveEmptyEntries).Prepend(_folder).ToArray());
            return Directory.Exists(folder) ? new RegistryKey(folder) : null;
        }

        public object GetValue(string name)
        {
            var file = Path.Combine(_folder, name);
            return File.Exists(file) ? File.ReadAllText(file).TrimEnd('\n').TrimEnd('\r') : null;
        }
    }
}
