/*
 * A sound test scene that fills a centered command menu with one entry per audio operation. The
 * operations cover sound effects, music effects, background sound and music play, fade, pause and
 * stop, empty-name playback, and area sounds. Each entry makes its audio call and then calls
 * basew.activate(). Because the menu itself is stored in basew, this activates the menu again so
 * that another entry can be chosen.
 */
using PELRILOR.Rpg;
using PELRILOR.Windows;
using System.Collections.Generic;

namespace PELRILOR.Scene
{
    class Scene_Test_Sounds : Scene_Test
    {
        internal override void start()
        {
            // base.start runs before the menu is built, and basew is only replaced at the end of
            // this method.
            base.start();
            // The entries appear in the menu in the order they are added.
            var actions = new List<WindowActionCommand>();
            actions.Add(new WindowActionCommand("Play SE", () => {
                PELRILOR.Rpg.Sound.play_SE("Audio/SE/ThunderStorm1", 75, 100);
                // basew is read when the action runs, not when the lambda is created, so by then
                // it refers to the command window.
                basew.activate();
            }));
            actions.Add(new WindowActionCommand("Play ME", () => {
                PELRILOR.Rpg.Sound.play_ME("Audio/ME/Treasure1", 80, 100);
                basew.activate();
            }));
            actions.Add(new WindowActionCommand("Play BGS", () => {
                PELRILOR.Rpg.Sound.play_BGS("Audio/BGS/Waves", 80, 100);
                basew.activate();
            }));
            actions.Add(new WindowActionCommand("Fade BGS", () => {
                PELRILOR.Rpg.Sound.fade_bgs(3000);
                basew.activate();
            }));
            actions.Add(new WindowActionCommand("Stop BGS", () => {
                PELRILOR.Rpg.Sound.stop_BGS();
                basew.activate();
            }));
            actions.Add(new WindowActionCommand("Play empty BGS", () => {
                // Plays a BGS whose name is an empty string, so the player is exercised with no
                // file name.
                new PELRILOR.Rpg.BGS("", 80, 100).play();
                basew.activate();
            }));
            actions.Add(new WindowActionCommand("Play BGM", () => {
                PELRILOR.Rpg.Sound.play_BGM("Audio/BGM/Battle_Boss1", 80, 100);
                basew.activate();
            }));
            actions.Add(new WindowActionCommand("Fade BGM", () => {
                PELRILOR.Rpg.Sound.fade_bgm(3000);
                basew.activate();
            }));
            actions.Add(new WindowActionCommand("Pause BGM", () => {
                PELRILOR.Rpg.Sound.bgm_pause();
                basew.activate();
            }));
            actions.Add(new WindowActionCommand("UnPause BGM", () => {
                PELRILOR.Rpg.Sound.bgm_unpause();
                basew.activate();
            }));
            actions.Add(new WindowActionCommand("Stop BGM", () => {
                PELRILOR.Rpg.Sound.stop_BGM();
                basew.activate();
            }));
            actions.Add(new WindowActionCommand("Play empty BGM", () => {
                // Plays a BGM whose name is an empty string, for the same purpose.
                new PELRILOR.Rpg.BGM("", 80, 100).play();
                basew.activate();
            }));
            actions.Add(new WindowActionCommand("Play Area 1", () => {
                // play_area_sound takes an array of uint values. Area 1 passes one value, and
                // Areas 2 and 3 pass two each.
                PELRILOR.Rpg.Sound.play_area_sound(new uint[] { 263144 });
                basew.activate();
            }));
            actions.Add(new WindowActionCommand("Play Area 2", () => {
                PELRILOR.Rpg.Sound.play_area_sound(new uint[] { 262644, 197108 });
                basew.activate();
            }));
            actions.Add(new WindowActionCommand("Play Area 3", () => {
                PELRILOR.Rpg.Sound.play_area_sound(new uint[] { 262145, 197608 });
                basew.activate();
            }));
            actions.Add(new WindowActionCommand("Stop Area Sound", () => {
                // Stops whatever the area entries started.
                PELRILOR.Rpg.Sound.StopAreaBGS();
                basew.activate();
            }));
            // The window is created at the origin and then centered by center().
            var ww = new Window_ActionCommand(0, 0, actions);
            ww.activate();
            ww.center();
            // The menu replaces the base window, so the activate calls in the actions reactivate
            // it.
            basew = ww;
        }

    }
}
