// Unity engine stand-in for BrasaVia: AudioMixer keeps its exposed parameters (in dB) and mixes nothing.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> _parameters = new Dictionary<string, float>();

        /// <summary>
        /// Any name is stored and reports true; Unity returns false for a parameter the mixer does
        /// not expose.
        /// </summary>
        public bool SetFloat(string name, float value) { _parameters[name] = value; return true; }
        public bool GetFloat(string name, out float value) => _parameters.TryGetValue(name, out value);
    }
}
