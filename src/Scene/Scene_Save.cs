/*
 * Save-slot scene: it shows the save prompt, opens on the last used slot and writes the chosen
 * slot.
 */
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Rpg;

namespace PELRILOR.Scene
{
    class Scene_Save : Scene_File
    {
        internal override string help_window_text
        {
            get { return Vocab.get("SaveMessage"); }
        }

        internal override int first_savefile_index
        { get { return DataManager.last_savefile_index; } }

        internal override void on_savefile_ok()
        {
            base.on_savefile_ok();
            // Stores the chosen slot before saving, so the next visit opens on it even when the
            // save fails.
            DataManager.last_savefile_index = index;

            // A successful save plays the save sound and leaves the scene; a failed save only
            // plays the buzzer and keeps the scene open.
            if (DataManager.save_game_slot(index))
                on_save_success();
            else
                Sound.play_buzzer();
        }

        public void on_save_success()
        {
            Sound.play_save();
            return_scene();
        }
    }
}
