/*
 * Puts a read-through memory cache in front of the base repository's release and
 * device-configuration lookups. GetConfigurationRelease keeps the base result for five minutes.
 * GetDeviceConfiguration builds its model from a release fetched through that cached method and
 * keeps the model for an hour. Both methods run under one lock. Any exception is logged and
 * returned to the caller as null.
 */
using CALLAREL.AppSettingsRepositories;
using CALLAREL.CFEModel.Models;
using CALLAREL.ElroDor.Interfaces;
using CALLAREL.FileRepository;
using System;
using System.Runtime.Caching;


namespace CALLAREL.ElroDor.Repositories_EF
{
    public class DeviceConfigurationRepositoryShore : DeviceConfigurationRepository
    {
        /// <summary>
        /// This lock is per instance and is taken by both methods. Because a C# lock is reentrant,
        /// GetDeviceConfiguration can call GetConfigurationRelease while it already holds the lock.
        /// MemoryCache.Default is process-wide, so this lock orders only the calls made through
        /// this instance.
        /// </summary>
        private object _cacheLock = new object();

        public DeviceConfigurationRepositoryShore(IReferenceRepository reference, IAppSettingsRepository appSettingsRepository, ICallarelFileRepository fileRepo)
            : base(reference, appSettingsRepository, fileRepo)
        {
            _logger.Trace("Instantiating DeviceConfigurationRepositoryCached");

        }

        public override ConfigurationReleaseModel GetConfigurationRelease(Guid xmlReleaseID, bool ignoreShipID = false)
        {

            try
            {
                lock (_cacheLock)
                {
                    var cache = MemoryCache.Default;
                    // The flag is part of the key, so one release ID asked for with ignoreShipID
                    // true and with false is cached as two separate entries.
                    string cacheKey = string.Format("GetConfigurationRelease_{0}_{1}", xmlReleaseID, ignoreShipID);
                    var cachedConfigRelease = cache[cacheKey] as ConfigurationReleaseModel;

                    if (cachedConfigRelease == null)
                    {
                        // Not in the cache, so go get it and save it.
                        cachedConfigRelease = base.GetConfigurationRelease(xmlReleaseID, ignoreShipID);

                        // A null from the base is not stored, so a release that cannot be found is
                        // fetched again on every call.
                        if (cachedConfigRelease != null)
                        {

                            var cacheItemPolicy = new CacheItemPolicy();
                            // The expiration is absolute, not sliding: the entry is dropped five
                            // minutes after it was stored, however often it is read.
                            cacheItemPolicy.AbsoluteExpiration = DateTime.UtcNow.AddMinutes(5);

                            cache.Set(cacheKey, cachedConfigRelease, cacheItemPolicy);
                        }
                    }

                    return cachedConfigRelease;

                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to GetConfigurationRelease made for xml release ID {0}", xmlReleaseID);
            }
            // This is reached only when the try block threw, so callers cannot tell a failure from
            // a release that returned null.
            return null;
        }

        public override DeviceConfigurationModel GetDeviceConfiguration(Guid xmlReleaseID)
        {

            try
            {
                lock (_cacheLock)
                {
                    var cache = MemoryCache.Default;
                    // The key holds only the release ID and no ship flag, because the release
                    // behind it is always fetched with ignoreShipID true.
                    string cacheKey = string.Format("GetDeviceConfiguration_{0}", xmlReleaseID);
                    var cachedDevConfig = cache[cacheKey] as DeviceConfigurationModel;

                    if (cachedDevConfig == null)
                    {
                        // Not in the cache, so go get it and save it.
                        // Call the GetConfigurationRelease function to make use of the caching routine there.
                        var configRelease = GetConfigurationRelease(xmlReleaseID, true);
                        cachedDevConfig = GetDeviceConfigFromXml(configRelease.DeviceConfigurationXml, false, true);

                        if (cachedDevConfig != null)
                        {

                            var cacheItemPolicy = new CacheItemPolicy();
                            // This lifetime is one hour, so a device configuration can be served
                            // long after the five-minute release entry it was built from has
                            // expired.
                            cacheItemPolicy.AbsoluteExpiration = DateTime.UtcNow.AddHours(1);

                            cache.Set(cacheKey, cachedDevConfig, cacheItemPolicy);
                        }
                    }

                    return cachedDevConfig;
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in call to GetDeviceConfiguration made for xml release ID {0}", xmlReleaseID);
            }
            // As in GetConfigurationRelease, a logged exception ends up as a null return.
            return null;
        }

    }
}
