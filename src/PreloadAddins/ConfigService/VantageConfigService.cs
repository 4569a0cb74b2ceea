/*
 * Keeps the rollout choices for the subscription, front-end components, settings and features, and
 * exposes them as properties. The single instance is built on first access, all on the calling
 * thread: the constructor loads the JSON cache file, runs one Update pass over the cached XML,
 * saves the cache and reloads it. The four private dictionaries are the shared state. LoadConfig
 * fills them from the file, the Update helpers pass them to UpdateRoll, and Save writes the same
 * instances back before LoadConfig turns them into the public properties.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json;
using PreloadAddins.ConfigService.Algorithm;
using PreloadAddins.ConfigService.Entity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using File = System.IO.File;
using FileSystemUtil = Evritra.VantageService.Utilities.FileSystemUtil;

namespace PreloadAddins.ConfigService
{
    public class VantageConfigService : IVantageConfigService, IDisposable
    {
        public static VantageConfigService Instance { get; } = new VantageConfigService();

        /// <summary>
        /// Delays in milliseconds that Update returns: eight hours after a pass, ten minutes when
        /// impersonation fails.
        /// </summary>
        private const int EightHours = 8 * 3600 * 1000;
        private const int TenMinutes = 10 * 60 * 1000;
        /// <summary>
        /// Recomputed on every read from VantageConfigUtil.ConfigurationRoot.
        /// </summary>
        private static string CacheConfigLocation => VantageConfigUtil.ConfigurationRoot + @"\SystemData\ConfigService\ConfigCache.json";
        /// <summary>
        /// Nothing waits on it; it is only disposed.
        /// </summary>
        private readonly AutoResetEvent _updateEvent = new AutoResetEvent(true);
        private readonly bool _exit;
        private string _lastETag;
        private VantageConfigCache _cache;

        /// <summary>
        /// Maps a component name to its chosen version. It starts empty and is replaced by the
        /// cached dictionary when the file has one.
        /// </summary>
        private Dictionary<string, string> _subscriptionChoices = new Dictionary<string, string>();
        private Dictionary<string, string> _frontComponents = new Dictionary<string, string>();
        private Dictionary<string, string> _settings = new Dictionary<string, string>();
        private Dictionary<string, bool> _feature = new Dictionary<string, bool>();

        /// <summary>
        /// Order matters here, because LoadConfig supplies the _cache and dictionaries that Update
        /// reads.
        /// </summary>
        private VantageConfigService()
        {
            LoadConfig();
            Update(true);
        }
        public VantageSubscription Subscription { get;protected set; }

        public Dictionary<string, string> FrontComponents { get; protected set; }

        public Dictionary<string, string> Settings { get; protected set; }

        public List<string> Features { get; protected set; }

        public void Dispose()
        {
            _updateEvent?.Dispose();
        }

        /// <summary>
        /// Reads the JSON cache, and a null section in the file keeps the current dictionary. Any
        /// failure, such as a missing or unreadable file, is logged and leaves the properties as
        /// they were, so on a first run they stay null. Features becomes the keys whose value is
        /// true; for example, {a:true, b:false} gives [a].
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                var config = VantageConfigCache.FromJson(File.ReadAllText(CacheConfigLocation));
                _cache = config;
                _lastETag = _cache.ETag;
                _frontComponents = _cache.MicroFrontEnd ?? _frontComponents;
                _settings = _cache.Settings ?? _settings;
                _feature = _cache.Feature ?? _feature;
                _subscriptionChoices = _cache.Subscription ?? _subscriptionChoices;
                var newSubscription = GenerateSubscription(VantageConfig.FromXml(_cache.Cache));
                // Subscription is replaced only when its XML form differs, so an equal result
                // keeps the existing object.
                if (newSubscription.ToXml() != Subscription?.ToXml())
                {
                    Subscription = newSubscription;
                }

                FrontComponents = _frontComponents;
                Settings = _settings;
                Features = _feature.Where(it => it.Value).Select(it => it.Key).ToList();
            }
            catch (Exception e)
            {
                Logger.Warn("failed to load Config: " + e.Message);
            }
        }

        /// <summary>
        /// Splits the choices by key. The reserved service key picks the service version, and every
        /// other key is an addin name with its version. For {service:"2.0", X:"1.1", Y:"3"}, the
        /// result gets GetService("2.0") and the addins from GetAddin(X,"1.1") and GetAddin(Y,"3"),
        /// dropping any that come back null.
        /// </summary>
        private VantageSubscription GenerateSubscription(VantageConfig vantageCfg)
        {
            var result = new VantageSubscription();

            var subscription = vantageCfg.GetSubscription();

            if (_subscriptionChoices.TryGetValue("Evritra Vantage Service", out var version))
            {
                result.Service = subscription.GetService(version);
            }

            result.Addins = _subscriptionChoices.Where(it => it.Key != "Evritra Vantage Service").Select(it =>
                subscription.GetAddin(it.Key, it.Value)).Where(it => it != null).ToArray();


            return result;
        }


        /// <summary>
        /// Runs one refresh pass, but only when impersonation succeeds; the helper is disposed
        /// right after the check. The new and old configs are both parsed from the cached XML. Each
        /// section is then rolled into its dictionary, and the cache is saved and reloaded.
        /// Exceptions are logged and still yield the eight-hour delay.
        /// </summary>
        private int Update(bool useCache = false)
        {
            try
            {
                using (var impersonateHelper = new ImpersonateHelper())
                {
                    if (!impersonateHelper.SuccefullyImpersonated)
                    {
                        Logger.Info("Not time to update the config since cannot impersonate succefully");
                        return TenMinutes;
                    }
                }

                // The ETag is captured here and written back, so Save persists the value held
                // before the pass.
                var lastETag = _lastETag;

                //Check whether we can get the config from the cache

                var cachedConfig = _cache?.Cache;
                var newConfig = VantageConfig.FromXml(cachedConfig);
                var oldConfig = _cache?.Cache != null ? VantageConfig.FromXml(_cache.Cache) : null;

                // Each helper catches its own exceptions, so a failing section does not stop the
                // others.
                UpdateSubscription(newConfig, oldConfig);
                UpdateMicroFrontend(newConfig, oldConfig);
                UpdateSettings(newConfig, oldConfig);
                UpdateFeatureToggle(newConfig, oldConfig);

                _lastETag = lastETag;

                Save(cachedConfig);

                LoadConfig();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
            }

            return EightHours;
        }

           

        /// <summary>
        /// Writes the current dictionaries, the ETag and the given XML as indented JSON, but only
        /// when CreateFolder reports the cache directory ready. Otherwise nothing is written and
        /// nothing is logged. Write errors are logged as warnings.
        /// </summary>
        private void Save(string latestContent)
        {
            try
            {
                var cacheConfig = new VantageConfigCache
                {
                    Cache = latestContent,
                    Subscription = _subscriptionChoices,
                    Feature = _feature,
                    MicroFrontEnd = _frontComponents,
                    Settings = _settings,
                    ETag = _lastETag,
                };
                var configFile = new FileInfo(CacheConfigLocation);
                if (configFile.Directory != null && FileSystemUtil.SystemSecureFolder.CreateFolder(configFile.Directory.FullName))
                {
                    File.WriteAllText(CacheConfigLocation, cacheConfig.ToIntentedJson());
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e.Message);
            }
        }



        /// <summary>
        /// Hands _frontComponents to UpdateRoll with the new and old front-end sections. Save later
        /// persists this same dictionary instance.
        /// </summary>
        private void UpdateMicroFrontend(VantageConfig newConfig, VantageConfig oldConfig)
        {
            try
            {
                var newSetting = VantageConfigExtensions.GetFrontEnd(newConfig);

                var oldSetting = VantageConfigExtensions.GetFrontEnd(oldConfig);

                newSetting.UpdateRoll(oldSetting, _frontComponents);
            }
            catch (Exception e)
            {
                Logger.Warn(e.Message);
            }
        }

        private void UpdateSettings(VantageConfig newConfig, VantageConfig oldConfig)
        {
            try
            {
                var newSetting = VantageConfigExtensions.GetSettings(newConfig);

                var oldSetting = VantageConfigExtensions.GetSettings(oldConfig);

                newSetting.UpdateRoll(oldSetting, _settings);
            }
            catch (Exception e)
            {
                Logger.Warn(e.Message);
            }
        }

        private void UpdateFeatureToggle(VantageConfig newConfig, VantageConfig oldConfig)
        {
            try
            {
                var newSetting = VantageConfigExtensions.GetFeatures(newConfig);

                var oldSetting = VantageConfigExtensions.GetFeatures(oldConfig);
                newSetting.UpdateRoll(oldSetting, _feature);
            }
            catch (Exception e)
            {
                Logger.Warn(e.Message);
            }
        }

        private void UpdateSubscription(VantageConfig newConfig, VantageConfig oldConfig)
        {
            try
            {
                var newSetting = VantageConfigExtensions.GetSubscription(newConfig);
               
                var oldSetting = VantageConfigExtensions.GetSubscription(oldConfig);
                newSetting.UpdateRoll(oldSetting, _subscriptionChoices);
            }
            catch (Exception e)
            {
                Logger.Warn(e.Message);
            }
        }
    }
}
