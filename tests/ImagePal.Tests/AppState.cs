using System;
using System.IO;
using System.Reflection;
using ImagePal.Properties;
using Xunit;

// The settings, the command line and the configuration file are process-wide in the app.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImagePal.Tests
{
    /// <summary>
    /// Puts the app's process-wide state back to a fresh start: the settings at their defaults and
    /// no command line parsed yet. Gives each test a folder of its own.
    /// </summary>
    public abstract class AppState : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "ImagePalTests" + Guid.NewGuid().ToString("N"));

        protected AppState()
        {
            Directory.CreateDirectory(Folder);
            Settings.Default.Reload();
            // Mono's settings load every value from the provider at the first read of one that is
            // not loaded, replacing values put in before; reading one first keeps what a /File:
            // configuration puts in, as the framework does.
            Assert.False(Settings.Default.Silent);
            ResetCommandLine();
        }

        protected static void ResetCommandLine()
        {
            foreach (PropertyInfo p in typeof(AppParam).GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                p.SetValue(null, p.PropertyType.IsValueType ? Activator.CreateInstance(p.PropertyType) : null);
            }
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        private protected static AppParam Parse(params string[] args)
        {
            var appParam = new AppParam(args);
            appParam.ParseParameters();
            return appParam;
        }
    }
}
