/*
 * Exception types for app setting failures, including a not-found variant whose message is built
 * from the missing key.
 */
using System;

namespace CALLAREL.AppConfiguration
{
    public class AppSettingException : Exception
    {
        public AppSettingException(string message):base(message)
        {            
        }
    }

    public class AppSettingNotFoundException : AppSettingException
    {
        public AppSettingNotFoundException(string key) : base($"App setting with key: {key} was not found")
        {
        }
    }
}
