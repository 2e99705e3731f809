using System;
using DataConnection;
using Xunit;

// The settings and SensorAndBrakeConfig are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Base of every test class: puts back the settings and the configuration word it changed.
    /// </summary>
    public abstract class TestSettings : IDisposable
    {
        protected static readonly Settings.Properties.Settings Default = Settings.Properties.Settings.Default;
        private readonly short configWord = SensorAndBrakeConfig.sensorAndBrakeConfigWord;

        public virtual void Dispose()
        {
            Default.Reload();
            SensorAndBrakeConfig.sensorAndBrakeConfigWord = configWord;
        }
    }
}
