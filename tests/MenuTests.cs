/*
 * Tests that the config-menu labels follow the plugin's Language setting. They cover Auto, which
 * takes the game's locale first and the system UI culture second.
 */
using System.Globalization;
using MenuLib;
using Xunit;

namespace RefuseCarryFriend.Tests
{
    /// <summary>The config menu's labels and the UI language, with MenuLib.</summary>
    public class MenuTests
    {
        [Fact]
        public void Known_menu_labels_show_in_the_ui_language_and_follow_a_language_change()
        {
            var s = new Session("MenuLib");
            s.Run("set Language = Chinese");
            Assert.Contains("menu: 拒绝按键", s.Run("menu Label Refuse Key"));
            Assert.Contains("menu: 拒绝被背起", s.Run("menu PopupPage RefuseCarryFriend"));
            // A label the plugin does not know keeps its text.
            Assert.Contains("menu: Other thing", s.Run("menu Button Other thing"));
            // Switching back to English retexts labels made earlier, and the popup header shows as
            // "Refuse Carry Friend".
            Assert.Contains("labels: Refuse Key | Refuse Carry Friend | Other thing", s.Run("set Language = English", "labels"));
        }

        [Fact]
        public void A_destroyed_menu_label_is_dropped_and_not_retexted()
        {
            var s = new Session("MenuLib");
            s.Run("set Language = Chinese");
            // Made outside the host, destroyed before the language change, and so left in Chinese.
            REPOElement closed = MenuAPI.CreateREPOToggle("Show Hint");
            UnityEngine.Object.Destroy(closed.labelTMP);
            s.Run("set Language = English");
            Assert.Equal("显示提示", closed.labelTMP.text);
        }

        [Fact]
        public void Auto_follows_the_game_locale_then_the_system_language_and_so_do_toasts()
        {
            var s = new Session("MenuLib");
            // Forcing the setting through English and back to Auto makes each call re-evaluate the
            // language before a new "General" label is made.
            string Auto(string locale) => s.Run(locale, "set Language = English", "set Language = Auto", "menu Label General");
            Assert.Contains("menu: 通用设置", Auto("locale zh-Hans"));
            Assert.Contains("menu: 通用设置", Auto("locale ZH-tw"));
            Assert.Contains("menu: General", Auto("locale en"));
            CultureInfo.CurrentUICulture = new CultureInfo("zh-TW");
            // With no game locale, Auto uses the UI culture: zh-TW gives Chinese and fr-FR falls
            // back to English.
            Assert.Contains("menu: 通用设置", Auto("locale"));
            Assert.Contains("screen: 拒绝被背起", s.Run("press F1"));
            CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
            Assert.Contains("menu: General", Auto("locale"));
        }
    }
}
