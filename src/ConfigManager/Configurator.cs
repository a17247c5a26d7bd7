using System.IO;
using Newtonsoft.Json;

namespace ConfigManager
{
    /// <summary>
    /// Reads a JSON settings file; Config reads it anew each time, so an edit applies to the next
    /// call without restarting the host.
    /// </summary>
    public class Configurator<T>
    {
        private readonly string _path;

        public Configurator(string path)
        {
            _path = path;
        }

        public T Config => JsonConvert.DeserializeObject<T>(File.ReadAllText(_path));
    }
}
