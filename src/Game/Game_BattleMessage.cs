/*
 * Shows one floating combat popup (a number, a word or an icon) for a damage type. Settings for
 * each type come from a shared table in GameCache, which is built once on first use. The
 * constructor adds the fade times to the lifetime, and init_sprite either starts an animation on
 * the parent or creates sprites and draws text into them. After that, update is called with each
 * frame's elapsed seconds to count down the delay, move and fade the sprites, and dispose them
 * once the lifetime runs out, setting isAlive to false.
 */
namespace PELRILOR.Game
{
	using System;
	using System.Collections.Generic; 
	using System.Linq;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Graphics;
	using PELRILOR.Rpg;
	using PELRILOR.Drawing;

	public class Game_BattleMessage
	{

		public class MessageConfig
		{
			float _fadein_duration; 
			float _fadeout_duration; 
			public bool has_single_sprite; 
			public bool use_value_as_icon; 
			public int icon_index; 
			public string message;
			public string format; 
			internal int animation_id; 
			/// <summary>
			/// The setter turns a flag into a duration: true becomes 0.3 seconds and false becomes
			/// 0. The getter reports true for any positive duration, so setting fadein_duration =
			/// .3f in the table has the same effect as has_fadein = true.
			/// </summary>
			public bool has_fadeout
			{
				get
				{
					return _fadeout_duration > 0; 
				}
				set
				{
					_fadeout_duration = value ? 0.3f : 0; 
				}
			}
			public bool has_fadein
			{
				get
				{
					return _fadein_duration > 0; 
				}
				set
				{
					_fadein_duration = value ? 0.3f : 0; 
				}
			}
			public float fadeout_duration
			{
				get { return _fadeout_duration; }
				set { _fadeout_duration = value; }
			}
			public float fadein_duration
			{
				get { return _fadein_duration; }
				set { _fadein_duration = value; }
			}
		}
		float life = .8f;
		int value; 
		float delay; 
		string message; 
		float time; 
		char[] chars;
		public bool isBalloon { get { return fontIndex == -1;  } }
		int fontIndex = -1;
		public int icon_index; 
		public Drawing.Viewport viewport;
		public bool isAlive = false;
		public MessDamageType type;
		public Vector2 overridePos = Vector2.Zero; 
		public float scale = 1; 
		public MessageBehaviour behaviour = MessageBehaviour.Stay; 
		MessageConfig config;
		string font_name; 
		public Drawing.Sprite hp_heart_bitmap;
		public Drawing.Sprite[] message_sprite_chars;
		bool critical; 
		public int anim_index;
		float message_width; 

		public void dispose()
		{
			viewport = null;
			if (message_sprite_chars != null)
			{
				foreach (var i in message_sprite_chars)
				{
					if (i != null)
					{
						i.dispose();
					}
				}
			}
			if (hp_heart_bitmap != null)
			{
				hp_heart_bitmap.dispose();
			}
		}

		/// <summary>
		/// Returns false when the stored config is null, or when the config plays an animation but
		/// there is no parent. That second case is the one init_sprite throws on.
		/// </summary>
		public static bool ParametersValid(Game_Character parent, MessDamageType d_type)
		{
			if (GameCache.battlemessage_configs == null)
			{
				setup();
			}
			var config = GameCache.battlemessage_configs[d_type];
			if (config == null)
			{
				return false; 
			}
			if (config.animation_id > 0 && parent == null)
			{
				return false; 
			}
			return true; 
		}

		public Game_BattleMessage(int value, Drawing.Viewport viewport, float life, Game_Character parent, 
			MessDamageType d_type, bool critic, float delay_seconds = 0f)
		{
			if (GameCache.battlemessage_configs == null)
			{
				setup();
			}
			this.value = value; 
			this.message = value.ToString();
			this.delay = delay_seconds; 
			time = 0;
			critical = critic; 
			this.viewport = viewport;
			isAlive = true;
			// The fade times are added on top, so the visible middle part keeps the full given
			// life. For example, State_Add with life 1.0 ends up with 0.3 + 1.0 + 0.3 = 1.6
			// seconds.
			this.life = life; 
			this.type = d_type; 
			this.config = GameCache.battlemessage_configs[type]; 
			if (config.has_fadein)
			{
				this.life += config.fadein_duration; 
			}
			if (config.has_fadeout)
			{
				this.life += config.fadeout_duration; 
			}
			init_sprite(parent); 
		}

		/// <summary>
		/// Builds the config for each type. HP depends on GameLogic.IsClassicMode at the moment the
		/// table is first built, and this class rebuilds the table only while the cache is null.
		/// </summary>
		private static void setup()
		{
			var dict = new Dictionary<MessDamageType, MessageConfig>();
			dict[MessDamageType.None] = new MessageConfig()
			{
				has_fadein = false, 
				has_fadeout = false, 
				has_single_sprite = true,
				message = ""
			};
			dict[MessDamageType.EXP] = new MessageConfig()
			{
				has_fadein = false,
				has_fadeout = false,
				has_single_sprite = true,
				icon_index = Rpg.DataBase.system.terms.basic[9].icon_index,
			};
			dict[MessDamageType.Ineffective] = new MessageConfig()
			{
				has_fadein = false,
				has_fadeout = false,
				has_single_sprite = true,
				message = PELRILOR.Rpg.Vocab.get_ex("battle_ineffective"),
			};
			dict[MessDamageType.Miss] = new MessageConfig()
			{
				has_fadein = false,
				has_fadeout = false,
				has_single_sprite = true,
				message = PELRILOR.Rpg.Vocab.get_ex("battle_miss"),
			};
			dict[MessDamageType.Evaded] = new MessageConfig()
			{
				has_fadein = false,
				has_fadeout = false,
				has_single_sprite = true,
				message = PELRILOR.Rpg.Vocab.get_ex("battle_evade"),
			};

			dict[MessDamageType.HP_Regen] = new MessageConfig()
			{
				fadein_duration = .3f,
				has_fadeout = true,
				icon_index = Rpg.DataBase.system.terms.@params[0].icon_index,
			};
			dict[MessDamageType.MP_Regen] = new MessageConfig()
			{
				fadein_duration = .3f,
				has_fadeout = true,
				icon_index = Rpg.DataBase.system.terms.@params[2].icon_index,
			};
			dict[MessDamageType.SP_Regen] = new MessageConfig()
			{
				fadein_duration = .3f,
				has_fadeout = true,
				icon_index = Rpg.DataBase.system.terms.@params[1].icon_index,
			};
			if (GameLogic.IsClassicMode)
			{
				dict[MessDamageType.HP] = new MessageConfig()
				{
					has_fadein = false,
					has_fadeout = true,
					icon_index = Rpg.DataBase.system.terms.@params[0].icon_index,
				};
			}
			else
			{
				dict[MessDamageType.HP] = new MessageConfig()
				{
					has_fadein = false,
					has_fadeout = false,
					has_single_sprite = false, 
					animation_id = 373,
				};
			}
			dict[MessDamageType.MP] = new MessageConfig()
			{
				has_fadein = false,
				has_fadeout = true,
				icon_index = Rpg.DataBase.system.terms.@params[2].icon_index,
			};
			dict[MessDamageType.SP] = new MessageConfig()
			{
				has_fadein = false,
				has_fadeout = true,
				icon_index = Rpg.DataBase.system.terms.@params[1].icon_index,
			};

			dict[MessDamageType.Hunger_Regen] = new MessageConfig()
			{
				fadein_duration = .3f,
				has_fadeout = true,
				icon_index = Rpg.DataBase.system.terms.@params[30].icon_index,
			};
			dict[MessDamageType.Thirst_Regen] = new MessageConfig()
			{
				fadein_duration = .3f,
				has_fadeout = true,
				icon_index = Rpg.DataBase.system.terms.@params[31].icon_index,
			};
			dict[MessDamageType.Sleep_Regen] = new MessageConfig()
			{
				fadein_duration = .3f,
				has_fadeout = true,
				icon_index = Rpg.DataBase.system.terms.@params[32].icon_index,
			};
			
			dict[MessDamageType.State_Add] = new MessageConfig()
			{
				fadein_duration = .3f,
				has_fadeout = true,
				has_single_sprite = true,
				format = "+{icon}",
				use_value_as_icon = true,
			};
			dict[MessDamageType.State_Removal] = new MessageConfig()
			{
				fadein_duration = .3f,
				has_fadeout = true,
				has_single_sprite = true,
				format = "-{icon}",
				use_value_as_icon = true,
			};
			
			GameCache.battlemessage_configs = dict; 
		}

		void init_sprite(Game_Character parent)
		{
			if (config == null)
			{
				throw new NullReferenceException("config"); 
			}
			// Types that use an animation get no sprites at all: message_sprite_chars stays null,
			// and update moves nothing.
			if (config.animation_id > 0)
			{
				if (parent == null)
				{
					throw new NullReferenceException("parent"); 
				}
				parent.set_animation(config.animation_id, 0, 0); 
				return; 
			}

			if (parent != null)
			{
				// The parent's screen position is cut to whole pixels and then mapped through the
				// viewport's inverse draw transform into viewport space.
				var c = parent.screen_pos;
			 
				this.overridePos.X = (int)c.X;
				this.overridePos.Y = (int)c.Y;
				if (viewport != null)
				{
					this.overridePos = Vector2.Transform(overridePos, viewport.inverse_draw_transform);
				}
			}

			if (message == null)
			{
				throw new NullReferenceException("message");
			}
			// Signs are removed from the digits, so -15 shows as 15. The sign is shown by the font
			// chosen in setup_font instead.
			message = message.Replace("-", "");
			message = message.Replace("+", "");

			// chars is taken from the digits before the format and config message replace the
			// message. For that reason the per-character sprites always show the digits.
			chars = message.ToCharArray();
			if (chars == null)
			{
				throw new NullReferenceException("chars");
			}
			if (config.use_value_as_icon)
			{
				icon_index = value;
			}
            else
            {
				icon_index = config.icon_index; 
            }
			if (config.format != null)
			{
				if (config.format == null)
				{
					throw new NullReferenceException("config.format");
				}
				var format = config.format;
				// With format "+{icon}" and icon 12, the message becomes "+\I[12]". icon_index is
				// then reset to 0 so that add_icon_to_message does not add the icon a second time.
				if (format.Contains("{icon}"))
				{
					format = format.Replace("{icon}", "" + string.Format("\\I[{0}]", icon_index));
					icon_index = 0;
				}
				message = format;
			}
			if (type == MessDamageType.HP)
			{
				icon_index = 80 + value;
			}

			// A single sprite holds the whole text. Otherwise there is one sprite per digit, plus
			// a last sprite for the icon: 125 with an icon gives 4 sprites.
			var num_sprites = 1;
			if (!config.has_single_sprite)
			{
				num_sprites = chars.Length;
				if (icon_index > 0)
				{
					num_sprites++;
				}
			}



			message_sprite_chars = new Sprite[num_sprites];
			if (config.has_single_sprite)
			{
				message_sprite_chars[0] = make_sprite(128, 32); 
			}
			else
			{
				var width = 26;
				var height = 26;
				for (var i = 0; i < chars.Length; i++)
				{
					message_sprite_chars[i] = make_sprite(width, height);
				}

				if (icon_index > 0)
				{
					if (critical)
					{
						// A critical SP or HP_Regen message gets an icon sprite of 28 by 46
						// instead of 26 by 26.
						if (type == MessDamageType.SP || type == MessDamageType.HP_Regen)
						{
							width += 2;
							height += 20;
						}
					}
					message_sprite_chars[message_sprite_chars.Length - 1] = make_sprite(width, height);
				}
			}

			// Sprites start fully transparent, and update raises their opacity.
			if (config.has_fadein)
			{
				foreach (var i in message_sprite_chars)
				{
					if (i != null)
					{
						i.opacity = 0;
					}
				}
			}
			// A fixed config message, such as the miss text, replaces the number. EXP keeps at
			// most its first three characters, so 12345 becomes 123.
			if (config.message != null)
			{
				message = config.message; 
			}
			else if (type == MessDamageType.EXP && message.Length > 3)
			{
				message = message.Substring(0, 3);
			}
			
			setup_font(); 
			if (!config.has_single_sprite)
			{
				if (Drawing.Font.fonts == null)
				{
					throw new NullReferenceException("Font.fonts"); 
				}
				if (Drawing.Font.fonts.ContainsKey(font_name))
				{
					// The measured width plus 18 is stored in message_width. update uses it to
					// centre the row of digit sprites on the target position.
					message_width = Drawing.Font.fonts[font_name].Where(x => x != null).FirstOrDefault().MeasureString(message).X + 18;
				}
				else
				{
					message_width = Drawing.Font.default_spritefont.MeasureString(message).X + 18;
				}
			}
			add_icon_to_message();
			// Hidden until update has counted the delay down to zero or below.
			if (delay > 0)
			{
				visible = false;
			}
		}

		bool _visible = true; 
		public bool visible 
		{
			get
			{
				return _visible; 
			}
			set
			{
				// Setting the same value again does nothing. A change is passed on to every sprite
				// and to the heart sprite.
				if (_visible == value)
				{
					return; 
				}
				_visible = value;
				if (message_sprite_chars != null)
				{
					foreach (var i in message_sprite_chars)
					{
						i.visible = value;
					}
				}
				if (hp_heart_bitmap != null)
				{
					hp_heart_bitmap.visible = value; 
				}
			}
		}

		private Sprite make_sprite(int w, int h)
		{
			// Each sprite starts at the target position at z 200, with a new bitmap of the given
			// size and its pivot centred.
			var sprite = Sprite.Create();
			sprite.x = (int)overridePos.X;
			sprite.y = (int)overridePos.Y;
			sprite.z = 200;
			sprite.zoom_x = 1f;
			sprite.zoom_y = 1f;
			sprite.bitmap = new AdvancedBitmap(w, h);
			sprite.center_pivot();
			sprite.opacity = 255;
			sprite.visible = true;
			sprite.viewport = viewport;
			return sprite; 
		}
 

		void setup_font()
		{
			var color = PELRILOR.Drawing.Font.default_color; 
			foreach (var i in message_sprite_chars)
			{
				if (i != null)
				{
					i.bitmap.font.color = color; 
				}
			}
			if (!config.has_single_sprite)
			{
				// The name is built from the type, the sign and the critical flag. For example, a
				// negative critical MP value gives "MP_Number_minus_critical", and a positive
				// HP_Regen value gives "HP_Number_plus". Only multi-sprite messages set a font
				// name.
				font_name = "Number_";
				if (value >= 0)
				{
					font_name += "plus";
				}
				else
				{
					font_name += "minus";
				}
				if (critical)
				{
					font_name += "_critical";
				}

				if (type == MessDamageType.MP || type == MessDamageType.MP_Regen)
				{
					font_name = "MP_" + font_name;
				}
				if (type == MessDamageType.HP_Regen)
				{
					font_name = "HP_" + font_name;
				}
			}
		}

		void add_icon_to_message()
		{
			string icon_message = null;
			if (icon_index != 0)
			{
				// EXP puts the icon after the text, so 123 with icon 7 becomes "+123\I[7]". A
				// single sprite puts the icon before the text. Digit sprites keep the icon code
				// apart, for the last sprite only.
				if (type == MessDamageType.EXP)
				{
					message = string.Format("+{0}\\I[{1}]", message, icon_index);
				}
				else if (config.has_single_sprite)
				{
					message = string.Format("\\I[{0}]{1}", icon_index, message);
				}
				else
				{
					icon_message = string.Format("\\I[{0}]", icon_index);
				}
			}
			if (config.has_single_sprite)
			{
				var sprite = message_sprite_chars[0];
				var bmp = sprite.bitmap as AdvancedBitmap;
				bmp.font.shadow = false;
				bmp.font.outline = true;
				var message = bmp.convert_escape_characters(this.message);
				var pos = bmp.measure_text_ex(message);
				// The width is capped at the bitmap width minus 2 (126 for the 128-wide bitmap).
				// The source rect crops to the drawn text, and the origin is set to the bottom
				// centre, so the text grows upward from the position.
				var width = Math.Min(bmp.width - 2, pos.max_x + 2);
				var height = pos.height + 2; 
				bmp.draw_text_ex(1, 1, message, width, height, 0, true, 0, pos);
				sprite.src_rect_set(0, 0, width, height);
				var center = sprite.width / 2;
				sprite.ox = center;
				sprite.oy = sprite.height;
				return;
			}
			for (var i = 0; i < message_sprite_chars.Length; i++)
			{
				var sprite = message_sprite_chars[i];
				if (sprite != null)
				{
					var bmp = sprite.bitmap as AdvancedBitmap;
					bmp.font.shadow = false;
					bmp.font.outline = false;
					if (font_name != null)
					{
						bmp.font.name = font_name;
					}
					if (i < chars.Length && string.IsNullOrEmpty(chars[i].ToString()))
					{
						continue;
					}
					// Index positions past the last digit belong to the icon sprite.
					if (i >= chars.Length && i < message_sprite_chars.Length)
					{
						bmp.draw_text_ex(1, 0, icon_message, bmp.width - 2, bmp.height, 1);
					}
					else
					{
						bmp.draw_text_ex(1, 0, chars[i].ToString(), bmp.width - 2, bmp.height, 1);
					}
				}
			}
		}

        public void update(float dt)
		{
			if (delay > 0)
			{
				delay -= dt;
				if (delay <= 0)
				{
					visible = true;
				}
				else
				{
					return; 
				}
			}
			// Time counts only after the delay has run out, so the fades and movement start when
			// the popup first appears.
			time += dt;			
			if (time > life)
			{
				// When the time passes life, every sprite is made transparent, disposed and
				// removed. This happens only once, because the array entries are set to null.
				isAlive = false;
				if (hp_heart_bitmap != null)
				{
					hp_heart_bitmap.opacity = 0; 
					hp_heart_bitmap.dispose();
					hp_heart_bitmap = null; 
				}
				if (message_sprite_chars != null && message_sprite_chars.Length > 0)
				{
					foreach (var i in message_sprite_chars)
					{
						if (i != null)
						{
							i.opacity = 0;
							i.dispose();
						}
					}
					for (var i = 0; i < message_sprite_chars.Length; i++)
					{
						message_sprite_chars[i] = null; 
					}
				}
				return;
			}
			if (message == null)
			{
				return; 
			}
			var pos = overridePos;
			// t is the share of life used up so far, kept within 0 to 1.
			var t = MathHelper.Max(MathHelper.Min((this.time / this.life), 1), 0);
			if (config.animation_id <= 0)
			{
				if (config.has_single_sprite)
				{
					var maxopacity = 1f;
					var minopacity = 96;
					// Opacity is 159 + 96 × the fade factor, so it stays between 159 and 255.
					// Halfway through the fade-out, the factor 0.5 gives 207.
					var deltaopacity = 255 - minopacity;
					// A sprite still at x + y = 0 is moved to the target position before it starts
					// rising.
					if (this.message_sprite_chars[0].x + this.message_sprite_chars[0].y == 0)
					{
						this.message_sprite_chars[0].x = (int)pos.X;
						this.message_sprite_chars[0].y = (int)pos.Y;
					}
					if (this.time < config.fadein_duration)
					{
						maxopacity = Math.Min(1, this.time / config.fadein_duration);
					}
					else if (this.time > this.life - config.fadeout_duration)
					{
						maxopacity = Math.Min(1f, (this.life - this.time) / config.fadeout_duration);
					}
					var opacity = (byte)Math.Min(255, deltaopacity + (minopacity * maxopacity));
					var pos2 = new Vector2(pos.X, pos.Y);
					var y_inc = 0f;
					if (this.type == MessDamageType.EXP)
					{
						// EXP rises in a straight line, 50 pixels over its life. The other
						// single-sprite types follow a sine curve that starts 12 pixels below the
						// position and ends 36 pixels above it.
						y_inc = (50f * this.time) / this.life;
					}
					else
					{
						y_inc = ((float)Math.Sin(t * Math.PI / 2f) * 48f) - 12f;
					}
					pos2.Y -= y_inc;
					message_sprite_chars[0].opacity = opacity; 
					this.message_sprite_chars[0].x = (int)pos2.X;
					this.message_sprite_chars[0].y = (int)pos2.Y;
				}
				else
				{
					if (type == MessDamageType.MP || type == MessDamageType.SP)
					{
						var i = 0;
						for (; i < this.message_sprite_chars.Length; i++)
						{
							if (message_sprite_chars[i] == null)
							{
								continue; 
							}
							if (!message_sprite_chars[i].visible)
							{
								message_sprite_chars[i].visible = true;
							}
							// Each digit starts 0.1 later than the one before it. x slides
							// sideways and is shifted by the width of the digits in front of it. y
							// bounces and dies away by exp(-5·t2)·|sin(3π·t2)|·24, and both are
							// scaled by the viewport zoom.
							var t2 = this.time / (this.life - config.fadeout_duration) - ((i - 1) * 0.1f);
							var x_inc = 24f - ((t2 / 2f) * 24f);
							char[] actualchars = new char[i];
							for (var k = 0; k < actualchars.Length; k++)
							{
								actualchars[k] = this.chars[k];
							}
							string actualchars_string = "";
							for (var k = 0; k < actualchars.Length; k++)
							{
								actualchars_string += this.chars[k].ToString();
							}
							float xOffset = 18f;
							if (PELRILOR.Drawing.Font.fonts.ContainsKey(font_name))
							{
								xOffset = PELRILOR.Drawing.Font.fonts[font_name].Where(x => x != null).FirstOrDefault().MeasureString(actualchars_string).X;
							}
							else
							{
								xOffset =PELRILOR.Drawing.Font.default_spritefont.MeasureString(actualchars_string).X;
							}
							
							var zoom = 1f; 
							if (viewport != null)
							{
								zoom = viewport.zoom;
							}
							x_inc = ((-x_inc * t2) - xOffset) * zoom;
							var y_inc = ((float)Math.Abs(Math.Exp(-t2 * (double)5) * Math.Sin(t2 * 3 * Math.PI)) * 24) * zoom;
							var pos2 = new Vector2(pos.X - x_inc, pos.Y - y_inc);
							this.message_sprite_chars[i].x = (int)pos2.X;
							this.message_sprite_chars[i].y = (int)pos2.Y;
							if (this.time > this.life - config.fadeout_duration)
							{
								// The fade-out runs from 0 to 1 over fadeout_duration, with each
								// digit 0.05 later than the one before, and opacity goes down as
								// 255 − t3·255.
								var t3 = MathHelper.Max(MathHelper.Min(((this.time - (this.life - config.fadeout_duration)) / config.fadeout_duration) - (i - 1) * 0.05f, 1), 0f);
								this.message_sprite_chars[i].opacity = 255 - (byte)(Math.Min(t3, 1f) * 255f);
							}
						}
					}
					else
					{
						var i = 0;
						for (; i < this.message_sprite_chars.Length; i++)
						{
							if (message_sprite_chars[i] == null)
							{
								continue; 
							}
							if (!message_sprite_chars[i].visible)
							{
								message_sprite_chars[i].visible = true;
							}
							// t2 is kept within 0 to 1, and each digit starts 0.05 later than the
							// one before. The row is centred using message_width: each digit is
							// placed by the width of the digits before it, plus 9. Each digit
							// rises up to 48 pixels on a sine curve.
							var t2 = MathHelper.Max(MathHelper.Min((time / (life - config.fadeout_duration)) - (i - 1) * 0.05f, 1), 0f);
							char[] actualchars = new char[i];
							for (var k = 0; k < actualchars.Length; k++)
							{
								actualchars[k] = this.chars[k];
							}
							string actualchars_string = "";
							for (var k = 0; k < actualchars.Length; k++)
							{
								actualchars_string += this.chars[k].ToString();
							}
							float x_inc;
							var xOffset = 1f;
							if (PELRILOR.Drawing.Font.fonts.ContainsKey(font_name))
							{
								x_inc = PELRILOR.Drawing.Font.fonts[font_name].Where(x => x != null).FirstOrDefault().MeasureString(actualchars_string).X * xOffset;
							}
							else
							{
								x_inc = PELRILOR.Drawing.Font.default_spritefont.MeasureString(actualchars_string).X * xOffset;
							}
							var y_inc = ((float)Math.Sin(t2 * Math.PI / 2) * 48) * xOffset;
							// Opacity is added to each frame rather than set, so it climbs quickly
							// to 255 after a fade-in from 0.
							message_sprite_chars[i].opacity = (byte)Math.Min(message_sprite_chars[i].opacity + (byte)(t2 * 255f), 255);
							var pos2 = new Vector2(pos.X - message_width / 2 + x_inc + 9, pos.Y - y_inc);
							this.message_sprite_chars[i].x = (int)pos2.X;
							this.message_sprite_chars[i].y = (int)pos2.Y;
							if (this.time > this.life - config.fadeout_duration)
							{
								var t3 = MathHelper.Max(MathHelper.Min(((this.time - (this.life - config.fadeout_duration)) / config.fadeout_duration) - (i - 1) * 0.05f, 1), 0f);
								this.message_sprite_chars[i].opacity = 255 - (byte)(Math.Min(t3, 1f) * 255f);
							}
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Returns the area that covers the heart sprite and all message sprites, as used for
		/// overlap checks or layout.
		/// </summary>
		public Rectangle GetRectangle()
		{
			
			var sprites = new List<Sprite>();
			if (hp_heart_bitmap != null)
			{
				sprites.Add(hp_heart_bitmap);
			}
			if (message_sprite_chars != null && message_sprite_chars.Length > 0)
			{
				sprites.AddRange(message_sprite_chars);
			}
			return Drawing.Sprite.CalcEnclosingRect(sprites); 
		}
	}
}
