/*
 * Checks the default values and the retry range of the entries the plugin binds when it loads. It
 * also checks that loading logs the version and both mod hooks.
 */
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace RefuseCarryFriend.Tests
{
    public class LoadTests
    {
        [Fact]
        public void Load_binds_the_settings_hooks_both_mods_and_logs_loaded()
        {
            var s = new Session();
            ConfigFile cfg = s.Host.Plugin.Config;
            // Entries are looked up by key alone and cast to their typed entry; a wrong type would
            // throw.
            Assert.Equal(UiLanguage.Auto, ((ConfigEntry<UiLanguage>)cfg["Language"]).Value);
            Assert.Equal(KeyCode.Space, ((ConfigEntry<KeyCode>)cfg["Escape Key"]).Value);
            Assert.Equal(KeyCode.F1, ((ConfigEntry<KeyCode>)cfg["Refuse Key"]).Value);
            Assert.False(((ConfigEntry<bool>)cfg["Refuse Being Carried"]).Value);
            Assert.True(((ConfigEntry<bool>)cfg["Show Hint"]).Value);
            var retry = (ConfigEntry<float>)cfg["Retry Window (s)"];
            var range = (AcceptableValueRange<float>)retry.Description.AcceptableValues;
            Assert.Equal((2.5f, 0f, 10f), (retry.Value, range.MinValue, range.MaxValue));
            string log = s.Run();
            Assert.Contains("配置菜单中英切换已挂载（6 个 UI 方法）。", log);
            Assert.Contains("CarryFriend 背起拦截已挂载（3 个方法）。", log);
            Assert.Contains("RefuseCarryFriend v0.1.0 已加载。", log);
        }
    }
}
