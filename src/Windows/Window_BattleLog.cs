/*
 * Shows battle messages as up to six text lines over a translucent dark strip, which a separate
 * sprite draws just below the window. Lines are kept as a stack: display methods push text,
 * overwrite the last line or pop back to an earlier count, and each change redraws the whole
 * window while it is visible. Pacing comes from wait and wait_for_effect, which call whatever the
 * owner assigned through the method_wait and method_wait_for_effect setters; num_wait counts waits
 * since the last clear. Text added while the window is hidden is dropped.
 */
using System;
using System.Linq;
using PELRILOR.Base;
using PELRILOR.Drawing;
using PELRILOR.Game;
using PELRILOR.Rpg;

namespace PELRILOR.Windows
{
	public class Window_BattleLog : Window_Selectable
	{
		RList<string> lines;
		/// <summary>
		/// Number of waits since the last clear; wait_and_clear uses it to make sure at least two
		/// waits happen before the log is wiped.
		/// </summary>
		int num_wait;
		Action<int> _method_wait;
		Action _method_wait_for_effect;

		Sprite back_sprite;
		Bitmap back_bitmap;

		public Window_BattleLog (int player_index, int width, int height)
		{
			this.player_index = player_index;
			initialize (width, height);
		}

		public void initialize (int width, int height)
		{
			back_opacity = 64;
			initialize (0, 0, width, height);
			z = 200;
			// The window's own background is made transparent once it is set up, so the visible
			// dark strip comes only from back_bitmap.
			back_opacity = 0;
			lines = new RList<string> ();
			num_wait = 0;
			create_back_bitmap ();
			create_back_sprite ();
			refresh ();
		}

		public override void dispose ()
		{
			if (_disposed)
				return;
			base.dispose ();
			dispose_back_bitmap ();
			dispose_back_sprite ();
		}

		internal int window_width { get { return viewport_width; } }

		internal int window_height { get { return fitting_height (max_line_number); } }

		internal int max_line_number { get { return 6; } }

		public void create_back_bitmap ()
		{
			back_bitmap = new Bitmap (width, height);
		}

		public void create_back_sprite ()
		{
			back_sprite = new Sprite ();
			back_sprite.bitmap = back_bitmap;
			back_sprite.y = y;
			// Drawn one layer below the window so text appears over the strip; y is read after
			// initialize has placed the window.
			back_sprite.z = z - 1;
		}

		public void dispose_back_bitmap ()
		{
			back_bitmap.dispose ();
		}

		public void dispose_back_sprite ()
		{
			back_sprite.dispose ();
		}

		public void clear ()
		{
			num_wait = 0;
			lines.Clear ();
			if (visible)
				refresh ();
		}

		internal int line_number { get { return lines.Count; } }

		public void back_one ()
		{
			// Removes the newest line, which takes a brief notice such as a counterattack off the
			// log again.
			lines.pop ();
			if (visible)
				refresh ();
		}

		public void back_to (int line_number)
		{
			// Pops until at most line_number lines remain; a count at or above the current size
			// leaves the log unchanged.
			while (lines.Count > line_number)
				lines.pop ();
			if (visible)
				refresh ();
		}

		public void add_text (string text)
		{
			// While hidden, text is not recorded at all, so showing the window later reveals
			// nothing from that time.
			if (!visible)
				return;
			lines.push (text);
			if (visible)
				refresh ();
		}

		public void replace_text (string text)
		{
			if (!visible)
				return;
			// Overwrites the last line instead of appending; state and buff messages use this to
			// reuse the single slot reserved by display_affected_status.
			lines.pop ();
			lines.push (text);
			if (visible)
				refresh ();
		}

		internal string last_text { get { return lines [lines.Count - 1]; } }

		public override void refresh ()
		{
			draw_background ();
			contents.clear ();
			lines.Count.Times (i => {
				draw_line (i);
			});
		}

		public void draw_background ()
		{
			back_bitmap.clear ();
			back_bitmap.fill_rect (back_rect, (Microsoft.Xna.Framework.Color)back_color);
		}

		/// <summary>
		/// The strip starts below the top padding and grows with the line count, e.g. three lines
		/// at a line height of 24 give a 72-pixel strip, and with no lines it has zero height.
		/// </summary>
		internal Rect back_rect { get { return new Rect (0, padding, width, line_number * line_height); } }

		public PELRILOR.Base.Color back_color { get { return new PELRILOR.Base.Color (0.0f, 0.0f, 0.0f, 64); } }

		public void draw_line (int line_number)
		{
			var rect = item_rect_for_text (line_number);
			contents.clear_rect (rect);
			draw_text_ex (rect.x, rect.y, lines [line_number]);
		}

		public Action<int> method_wait {
			set { _method_wait = value; }
		}

		public Action method_wait_for_effect {
			set { _method_wait_for_effect = value; }
		}

		public void wait ()
		{
			num_wait += 1;
			// The callback receives message_speed, 20, as the length of the wait.
			if (_method_wait != null)
				_method_wait (message_speed);
		}

		public void wait_for_effect ()
		{
			if (_method_wait_for_effect != null)
				_method_wait_for_effect ();
		}

		internal int message_speed { get { return 20; } }

		public void wait_and_clear ()
		{
			if (line_number > 0) {
				// With lines on screen, waits until two have happened since the last clear: if one
				// already ran, only one more runs.
				while (num_wait < 2)
					wait ();
			}
			clear ();
		}

		public void display_current_state (Game_Battler subject)
		{
			if (!subject.most_important_state_text.empty ()) {
				var text = String.Format (subject.most_important_state_text, subject.name);
				add_text (text);
				wait ();
			}
		}

		public void display_use_item (Game_Battler subject, UsableItem item)
		{
			if (item is Skill) {
				add_text (subject.name + (string)((Skill)(item)).MessageUsing);
				if (!((Skill)(item)).MessageUsing.localization.empty ()) {
					wait ();
					add_text ((string)((Skill)(item)).MessageUsing);
				}
			} else {
				add_text (String.Format (Vocab.get ("UseItem"), subject.name, item.gameplay_name));
			}
		}

		public void display_counter (Game_Battler target, UsableItem item)
		{
			Sound.play_evasion ();
			add_text (String.Format (Vocab.get ("CounterAttack"), target.name));
			wait ();
			back_one ();
		}

		public void display_reflection (Game_Battler target, UsableItem item)
		{
			Sound.play_reflection ();
			add_text (String.Format (Vocab.get ("MagicReflection"), target.name));
			wait ();
			back_one ();
		}

		public void display_substitute (Game_Battler substitute, Game_Battler target)
		{
			add_text (String.Format (Vocab.get ("Substitute"), substitute.name, target.name));
			wait ();
			back_one ();
		}

		public void display_action_results (Game_Battler target, UsableItem item)
		{
			if (target.result.used) {
				// Remembers the line count so everything shown for this target is popped after a
				// single wait, leaving earlier lines such as the use message in place.
				var last_line_number = line_number;
				display_critical (target, item);
				display_damage (target, item);
				display_affected_status (target, item);
				display_failure (target, item);
				if (line_number > last_line_number)
					wait ();
				back_to (last_line_number);
			}
		}

		public void display_failure (Game_Battler target, UsableItem item)
		{
			if (target.result.hit && !target.result.success) {
				add_text (String.Format (Vocab.get ("ActionFailure"), target.name));
				wait ();
			}
		}

		public void display_critical (Game_Battler target, UsableItem item)
		{
			if (target.result.critical) {
				var text = target.actor != null ? Vocab.get ("CriticalToActor") : Vocab.get ("CriticalToEnemy");
				add_text (text);
				wait ();
			}
		}

		public void display_damage (Game_Battler target, UsableItem item)
		{
			if (target.result.missed) {
				display_miss (target, item);
			} else if (target.result.evaded) {
				display_evasion (target, item);
			} else {
				display_hp_damage (target, item);
				display_mp_damage (target, item);
				display_sp_damage (target, item);
			}
		}

		public void display_miss (Game_Battler target, UsableItem item)
		{
			string fmt;
			// Without an item, or for a physical one, the text depends on whether the target is an
			// actor and a miss sound plays; otherwise the generic failure text is used without a
			// sound.
			if (item == null || item.physical) {
				fmt = target.actor != null ? Vocab.get ("ActorNoHit") : Vocab.get ("EnemyNoHit");
				Sound.play_miss ();
			} else {
				fmt = Vocab.get ("ActionFailure");
			}
			add_text (String.Format (fmt, target.name));
			wait ();
		}

		public void display_evasion (Game_Battler target, UsableItem item)
		{
			string fmt;
			if (item == null || item.physical) {
				fmt = Vocab.get ("Evasion");
				Sound.play_evasion ();
			} else {
				fmt = Vocab.get ("MagicEvasion");
				Sound.play_magic_evasion ();
			}
			add_text (String.Format (fmt, target.name));
			wait ();
		}

		public void display_hp_damage (Game_Battler target, UsableItem item)
		{
			// Zero HP damage is skipped only when an item is given and none of its damage entries
			// targets HP; without an item the zero-damage line is still shown.
			if (target.result.hp_damage == 0 && item != null) {
				if (!item.damages.Any (x => x.to_hp))
					return;
			}
			// The hit effect plays for positive damage without drain; negative damage means
			// healing and plays the recovery sound instead.
			if (target.result.hp_damage > 0 && target.result.hp_drain == 0) {
				target.perform_damage_effect ();
			}
			if (target.result.hp_damage < 0)
				Sound.play_recovery ();
			add_text (target.result.hp_damage_text);
			wait ();
		}

		public void display_mp_damage (Game_Battler target, UsableItem item)
		{
			if (target.dead || target.result.mp_damage == 0)
				return;
			if (target.result.mp_damage < 0)
				Sound.play_recovery ();
			add_text (target.result.mp_damage_text);
			wait ();
		}

		public void display_sp_damage (Game_Battler target, UsableItem item)
		{
			if (target.dead || target.result.sp_damage == 0)
				return;
			if (target.result.sp_damage < 0)
				Sound.play_recovery ();
			add_text (target.result.sp_damage_text);
			wait ();
		}

		public void display_affected_status (Game_Battler target, UsableItem item)
		{
			if (target.result.status_affected) {
				// Reserves one blank line for state and buff messages to overwrite in turn. When
				// the log already holds six lines no blank is added, and those messages overwrite
				// the current last line. A blank left unused is popped again afterwards.
				if (line_number < max_line_number)
					add_text ("");
				display_changed_states (target);
				display_changed_buffs (target);
				if (last_text.empty ())
					back_one ();
			}
		}

		public void display_auto_affected_status (Game_Battler target)
		{
			if (target.result.status_affected) {
				display_affected_status (target, null);
				if (line_number > 0)
					wait ();
			}
		}

		public void display_changed_states (Game_Battler target)
		{
			display_added_states (target);
			display_removed_states (target);
		}

		public void display_added_states (Game_Battler target)
		{
			foreach (var state in target.result.added_states.Select (id => DataBase.states [id]).ToArray()) {
				// Actors use message1 and other battlers message2; an empty message returns from
				// the method, so later added states in the list are not shown.
				var fmt = (target.actor != null) ? state.message1 : state.message2;
				if (fmt.empty ())
					return;
				var text = String.Format (fmt, target.name, state.name);
				replace_text (text);
				wait ();
				wait_for_effect ();
			}
		}

		public void display_removed_states (Game_Battler target)
		{
			var states = target.result.removed_states.Select (x => DataBase.states [x]).ToArray ();
			foreach (var state in states) {
				// An empty removal message returns at once, skipping any remaining removed states.
				if (state.message4.empty ())
					return;
				var text = String.Format (state.message4, target.name, state.name);
				replace_text (text);
				wait ();
			}
		}

		public void display_changed_buffs (Game_Battler target)
		{
			display_buffs (target, target.result.added_buffs, Vocab.get ("BuffAdd"));
			display_buffs (target, target.result.added_debuffs, Vocab.get ("DebuffAdd"));
			display_buffs (target, target.result.removed_buffs, Vocab.get ("BuffRemove"));
		}

		public void display_buffs (Game_Battler target, RList<int> buffs, string fmt)
		{
			buffs.each (param_id => {
				// Each buff entry overwrites the last line with the target's name and the
				// parameter's name, then waits.
				replace_text (String.Format (fmt, target.name, Vocab.param (param_id)));
				wait ();
			});
		}
	}
}
