/*
 * Builds server settings from application configuration keys that share a given prefix. Each
 * integer key falls back to a default, and the whitelist is split into addresses.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

namespace WebVideoServer
{
    class ServerSetting
    {
        public int InputPort, OutputPort, OutputBufferSize, OutputQueueSize, CacheQueueSize;
        public List<string> InputWhitelist;

        public static ServerSetting Reload(TextWriter logger, string name)
        {
            // A missing whitelist becomes an empty list, which MediaServer treats as accepting
            // sources from any address.
            string whitelist = ConfigurationManager.AppSettings[name + "InputWhitelist"] ?? "";
            return new ServerSetting
            {
                InputPort = Read(logger, name + "InputPort", 0),
                OutputPort = Read(logger, name + "OutputPort", 0),
                InputWhitelist = new List<string>(whitelist.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)),
                OutputBufferSize = Read(logger, name + "OutputBufferSize", 4096),
                OutputQueueSize = Read(logger, name + "OutputQueueSize", 64),
                CacheQueueSize = Read(logger, name + "CacheQueueSize", 0)
            };
        }

        private static int Read(TextWriter logger, string key, int value)
        {
            // A missing key takes the default's text, so it parses back to the default without
            // logging; only present but non-integer text is logged, e.g. "abc" for OutputQueueSize
            // yields 64.
            string text = ConfigurationManager.AppSettings[key] ?? value.ToString();
            if (int.TryParse(text, out int result))
                return result;
            logger.WriteLine("Invalid setting " + key + ": " + text);
            return value;
        }
    }
}
