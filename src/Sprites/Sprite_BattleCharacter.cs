using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using PELRILOR.Base;
using PELRILOR.Game;
using PELRILOR.Rpg;
using PELRILOR.Drawing;
using Color = PELRILOR.Base.Color;
using Dictionary = System.Collections.Generic.Dictionary<object, object>;
namespace PELRILOR.Sprites
{
  /*===============================================================
  ■ Sprite_BattleCharacter
  -------------------------------------------------------------------
  ■ Wrapper pour Sprite_Character, possédant les fonctions liées
  au rendu des individus sur la map.
  Il permet le rendu des layers de battle, des trails et de certains
  filtres supplémentaires (permettant l'affichage du bullet time et des
  clips.)
  ===============================================================*/
  /// <summary>
  /// Sprite utilisé en battle pour afficher le graphisme d'un battler
  /// </summary>
  public class Sprite_BattleCharacter : Sprite_Character
  {
    /// <summary>
    /// battler du sprite
    /// </summary>
    public Game_Battler battler;
    /// <summary>
    /// Définition de l'effet sur le sprite
    /// </summary>
    public SpriteEffectType effect_type;
    /// <summary>
    /// Le sprite est visible
    /// </summary>
    public bool battler_visible;
    /// <summary>
    /// durée de l'effet en cours
    /// </summary>
    private int effect_duration;
    /// <summary>
    /// le sprite est un follower
    /// </summary>
    public bool is_follower;
    /// <summary>
    /// le sprite est un joueur
    /// </summary>
    public bool is_player;
    /// <summary>
    /// Le sprite contient des trails
    /// </summary>
    private bool trailing;
    #region childs iconsprites
    // Hachage contenant la liste des icones ajoutées au sprite
    // afin de notifier leur rendu
    // (changements d'état souvent mais rarement plusieurs icônes (deux fois mais jamais X))
    private Dictionary<Game_IconPosition, Sprite> sub_iconsprites = new Dictionary<Game_IconPosition, Sprite>();
    #endregion
    #region trailing
    // objet contenant les informations sur le trail
    public Game_BattleCharacter battlecharacter;
    // contient la fréquence à laquelle l'effet de trail est utilisé
    private int trailing_frequency;
    // contient le nombre de frames en vie d'un trail crée
    private int trailing_life;
    // contient le compte à rebours pour la prochaine création de trail
    private int trailing_counter;
    // contient la liste des durées de vie restantes pour les trails en cours
    private List<int> trail_lifes;
    // contient la liste des sprites créée pour afficher les trails du sprite
    private List<Sprite> trail_sprites;
    #endregion
    public int boss_animation_hless;
    #region Contructor/Constructing/Destructing
    #region pool
    // Contient la liste de tous les sprites Sprite_BattleCharacter
    // créées au préalable
    private static Queue<Sprite_BattleCharacter> pool = new Queue<Sprite_BattleCharacter>();
    #endregion
    /// <summary>
    /// Contructeur par défaut
    /// </summary>
    public Sprite_BattleCharacter() : base()
    { }
    /// <summary>
    /// Contructeur
    /// </summary>
    /// <param name="viewport">viewport du sprite</param>
    /// <param name="battler">battler</param>
    /// <param name="character">character</param>
    /// <param name="zoom">zoom</param>
    /// <param name="sprite_index">index du sprite du character</param>
    public static Sprite_BattleCharacter Create(Viewport viewport, Game_Battler battler, Game_Character character,
      float zoom = 1.0f, int sprite_index = 0)
    {
      Sprite_BattleCharacter sprite = null;
      if(pool.Count > 0)
      {
        sprite = pool.Dequeue();
        // A pooled sprite still carries the previous colour tint, which is cleared before reuse.
        sprite.color.set(0, 0, 0, 0);
        sprite.refresh_color();
      }else
      {
        sprite = new Sprite_BattleCharacter();
      }
      // The sprite index is written onto the character before setup so the graphic is chosen with
      // it.
      character.sprite_id = sprite_index;
      sprite.setup(battler, character, zoom);
      sprite.viewport = viewport;
      return sprite;
    }
    public void setup(Game_Battler battler, Game_Character character, float zoom)
    {
      base.setup();
      this.is_follower = false;
      this.is_player = false;
      if(character is Game_Follower)
        this.is_follower = true;
      else if(character is Game_Player)
        this.is_player = true;
      this.initialize(battler, character, zoom);
    }
    /// <summary>
    /// Méthode retirant le sprite à la scène
    /// </summary>
    public override void dispose()
    {
      base.dispose();
      this.battlecharacter = null;
      // The sprite goes back into the pool while its trails and icons are released; Create reuses
      // it later.
      pool.Enqueue(this);
      if(this.trail_sprites != null)
      {
        for(int i = 0; i < this.trail_sprites.Count; i++)
        {
          var spr = this.trail_sprites[i];
          if(spr != null)
          {
            // Trail and icon sprites share bitmaps with this sprite or the cache, so the bitmap is
            // detached before disposing.
            spr.bitmap = null;
            spr.dispose();
          }
        }
        this.trail_sprites.Clear();
        this.trail_lifes.Clear();
        this.trail_sprites = null;
        this.trail_lifes = null;
      }
      if(this.sub_iconsprites != null && this.sub_iconsprites.Count > 0)
      {
        foreach(KeyValuePair<Game_IconPosition, Sprite> pair in this.sub_iconsprites)
        {
          var spr = pair.Value;
          spr.bitmap = null;
          spr.dispose();
        }
        this.sub_iconsprites.Clear();
      }
    }
    #endregion
    #region setup
    /// <summary>
    /// Configuration du sprite de battle
    /// </summary>
    /// <param name="battler">battler associé au sprite</param>
    /// <param name="character">character associé au sprite</param>
    /// <param name="zoom">zoom du sprite</param>
    public void initialize(Game_Battler battler, Game_Character character, float zoom)
    {
      this.battler = battler;
      this.battlecharacter = character as Game_BattleCharacter;
      this.battler_visible = true;
      this.effect_type = SpriteEffectType.none;
      this.effect_duration = 0;
      this.boss_animation_hless = 0;
      this.initialize(character, zoom);
    }
    #endregion
    #region update (principal)
    /// <summary>
    /// Méthode mettant à jour le sprite et ses composants
    /// </summary>
    public override void update()
    {
      this.update_as_actor();
      // With no battle character, or during a slowed sub-frame, only the actor link is refreshed
      // and nothing else updates this frame.
      if(battlecharacter == null || battlecharacter.subframe_rallenty != 0)
        return;
      base.update();
      if(this.boss_animation_hless != 0)
      {
        // The boss collapse shrinks the visible height one row per frame and moves the origin so
        // the sprite stays anchored at its bottom edge.
        src_rect_height -= this.boss_animation_hless;
        oy = src_rect_height;
      }
      if(this.battlecharacter.quote != 0)
      {
        // Height (quote) lifts the sprite by tileDepth pixels per unit and raises z so it draws
        // above lower objects.
        this.y -= (int)(this.battlecharacter.quote * GraphicSettings.tileDepth);
        this.z += (int)Math.Round(this.battlecharacter.quote);
      }
      this.update_sub_iconsprites();
      if(this.battler != null)
      {
        if(angle != 0)
          dz = 0.001f;
        this.setup_new_animation();
        this.update_effect();
      }
      else if(this.bitmap != Bitmap.Default)
      {
        this.bitmap = null;
        this.effect_type = SpriteEffectType.none;
      }else if(this.effect_type != SpriteEffectType.none)
      {
        this.update_effect();
      }
    }
    protected override void update_accessory(Sprite sprite, SubGraphic slot)
    {
      base.update_accessory(sprite, slot);
      if(this.battlecharacter.quote != 0)
      {
        sprite.y -= (int)(this.battlecharacter.quote * GraphicSettings.tileDepth);
        sprite.z += (int)Math.Round(this.battlecharacter.quote);
      }
    }
    /// <summary>
    /// Méthode remplaçant battler par le battler du player/follower si nécessaire
    /// </summary>
    private void update_as_actor()
    {
      if(this.is_follower || this.is_player)
      {
        // Players and followers take their battler from the current actor each frame, so a change
        // of party leader is followed.
        if(is_player)
          battler = (this.character as Game_Player)?.actor;
        else if(is_follower)
          battler = (this.character as Game_Follower)?.actor;
      }
    }
    /// <summary>
    /// Méthode mettant à jour les différentes icones associées au sprite
    /// </summary>
    private void update_sub_iconsprites()
    {
      if(this.battlecharacter.icon_childs.Count > 0)
      {
        for (int i = 0; i < this.battlecharacter.icon_childs.Count; i++)
        {
          Game_IconPosition child = this.battlecharacter.icon_childs[i];
          if (child != null)
          {
            Sprite sprite = null;
            if (!sub_iconsprites.TryGetValue(child, out sprite))
            {
              sprite = Sprite.Create();
              sprite.viewport = this.viewport;
              sprite.bitmap = GraphicCache.system("IconSetSquared");
              this.sub_iconsprites[child] = sprite;
              if (child.recolor > 0)
              {
                // A recoloured icon gets its own image holding only that icon, so the source
                // rectangle is its top-left 24x24.
                sprite.bitmap = GraphicCache.recolor_icon(child.icon_index, child.recolor);
                sprite.bitmap.references++;
                sprite.src_rect_set(0, 0, 24, 24);
              }
              else if (child.icon_index > 0)
              {
                sprite.bitmap = GraphicCache.system("IconSetSquared");
                // The icon sheet is 42 icons wide with 24 pixel cells; for example index 85 gives
                // column 1, row 2.
                sprite.src_rect_set((child.icon_index % 42) * 24, (child.icon_index / 42) * 24, 24, 24);
              }
              sprite.ox = 12;
              sprite.oy = 12;
              sprite.visible = true;
            }
            // Icon positions are in tiles of 32 pixels and are lifted by height just like the
            // character.
            sprite.x = (int)(child.position.X * GraphicSettings.tileSize);
            sprite.y = (int)(child.position.Y * GraphicSettings.tileSize - child.quote * GraphicSettings.tileDepth);
            sprite.z = (int)(child.quote + 1);
            // The fractional part of the height, divided by 255, becomes a small depth offset.
            sprite.dz = (child.quote %1 / 255);
            sprite.angle = child.angle;
            sprite.update();
          }
        }
      }
      if (this.sub_iconsprites.Count > 0)
      {
          KeyValuePair<Game_IconPosition, Sprite> pair = this.sub_iconsprites.FirstOrDefault(x => x.Key.removed);

          // FirstOrDefault returns a default pair with a null key when nothing matches; removing
          // one pair at a time avoids changing the dictionary while enumerating it.
          while (pair.Key != null)
          {
              this.sub_iconsprites.Remove(pair.Key);
              var spr = pair.Value;
              spr.bitmap = null;
              spr.dispose();
              pair = this.sub_iconsprites.FirstOrDefault(x => x.Key.removed);
          }

      }
    }
    #endregion
    #region update bitmap
    /// <summary>
    /// Méthode mettant à jour le graphisme du sprite
    /// </summary>
    public override void update_bitmap()
    {
      var actual_bitmap = this.bitmap;
      if(this.character != null)
        base.update_bitmap();
      // Visibility is recomputed only when the graphic changed, so running fades are not reset
      // every frame.
      if(this.bitmap != actual_bitmap)
        this.init_visibility();
    }
    /// <summary>
    /// Méthode mettant à jour la visibilité des sprites
    /// </summary>
    public void init_visibility()
    {
      this.battler_visible = this.battler != null && this.battler.alive;
      if(!this.battler_visible)
        this.opacity = 0;
    }
    #endregion
    #region update effect
    /// <summary>
    /// Méthode démarrant les nouveaux effets du sprite
    /// </summary>
    public override void setup_new_effect()
    {
      base.setup_new_effect();
      // Trail settings are copied when trailing switches on and cleared when it switches off;
      // existing trail sprites still age out.
      if(this.trailing != battlecharacter.trailing)
      {
        if(this.trailing)
        {
          this.trailing = false;
          this.trailing_frequency = 0;
          this.trailing_life = 0;
        }else
        {
          this.trailing = true;
          this.trailing_frequency = battlecharacter.trailing_frequency;
          this.trailing_life = battlecharacter.trailing_life;
        }
      }
      if(this.battler == null)
        return;
      // Appearing and disappearing follow the battler's state; a pending effect requested by the
      // battler is then run once and cleared.
      if(!this.battler_visible && this.battler.alive)
        this.start_effect(SpriteEffectType.appear);
      else if(this.battler_visible && this.battler.hidden)
        this.start_effect(SpriteEffectType.disappear);
      if(this.battler_visible && this.battler.sprite_effect_type != SpriteEffectType.none)
      {
        this.start_effect(this.battler.sprite_effect_type);
        this.battler.sprite_effect_type = SpriteEffectType.none;
      }
    }
    /// <summary>
    /// Méthode demmarrant un effet
    /// </summary>
    /// <param name="effect_type">effet à démarrer</param>
    public void start_effect(SpriteEffectType effect_type)
    {
      this.effect_type = effect_type;
      switch(this.effect_type)
      {
        case SpriteEffectType.appear:
          this.character.opacity = 255;
          this.effect_duration = 16;
          this.battler_visible = true;
          break;
        case SpriteEffectType.disappear:
          this.character.opacity = 0;
          this.effect_duration = 32;
          this.battler_visible = false;
          break;
        case SpriteEffectType.whiten:
          this.character.opacity = 255;
          this.effect_duration = 16;
          this.battler_visible = true;
          break;
        case SpriteEffectType.blink:
          this.character.opacity = 255;
          this.effect_duration = 10;
          this.battler_visible = true;
          break;
        case SpriteEffectType.collapse:
          this.character.opacity = 0;
          this.effect_duration = 60;
          this.battler_visible = false;
          break;
        case SpriteEffectType.boss_collapse:
          this.character.opacity = 0;
          // The boss collapse lasts one frame per pixel row of the cell height, as each frame
          // removes one row.
          this.effect_duration = this.ch;
          this.battler_visible = false;
          break;
        case SpriteEffectType.instant_collapse:
          this.character.opacity = 0;
          this.effect_duration = 16;
          this.battler_visible = false;
          break;
      }
      // Every effect starts from normal blending, no tint and full opacity.
      this.revert_to_normal();
    }
    /// <summary>
    /// Méthode revenant non transparent
    /// </summary>
    public void revert_to_normal()
    {
      this.blend_type = SpriteBlend.Normal;
      this.color = new Color(0, 0, 0, 0);
      this.opacity = 255;
      if(this.bitmap != null)
        this.ox = this.cw / 2 + (this.flex == true ? 1 : 0);
      this.boss_animation_hless = 0;
      this.refresh_color();
    }
    /// <summary>
    /// Méthode mettant en place des animations
    /// </summary>
    public void setup_new_animation()
    {
      if(this.battler.animation_id > 0)
      {
        var animation = DataBase.animations[this.battler.animation_id];
        bool mirror = this.battler.animation_mirror;
        this.start_animation(animation, 0, 0, mirror);
        // The request is consumed so the same animation is not started again next frame.
        this.battler.animation_id = 0;
      }
    }
    /// <summary>
    /// Sprite affected by animation effect
    /// </summary>
    public bool battler_effect { get { return this.effect_type != SpriteEffectType.none; } }
    /// <summary>
    /// Sprite representing a clip to detach
    /// </summary>
    public bool running_clip { get  { return this.battlecharacter != null && this.battlecharacter.clip != null; } }
    /// <summary>
    /// méthode mettant à jour les effets en cours sur le sprite
    /// </summary>
    public void update_effect()
    {
      if(this.battlecharacter.subframe_rallenty != 0)
        return;
      if(this.effect_duration > 0)
      {
        this.effect_duration--;
        switch(this.effect_type)
        {
          case SpriteEffectType.whiten:
            this.update_whiten();
            break;
          case SpriteEffectType.blink:
            this.update_blink();
            break;
          case SpriteEffectType.appear:
            this.update_appear();
            break;
          case SpriteEffectType.disappear:
            this.update_disappear();
            break;
          case SpriteEffectType.collapse:
            this.update_collapse();
            break;
          case SpriteEffectType.boss_collapse:
            this.update_boss_collapse();
            break;
          case SpriteEffectType.instant_collapse:
            this.update_instant_collapse();
            break;
        }
        if(this.effect_duration == 0)
          this.effect_type = SpriteEffectType.none;
        this.refresh_color();
      }
      if(this.trailing && this.trailing_frequency > 0)
      {
        // A snapshot trail is spawned every trailing_frequency frames.
        this.trailing_counter = (this.trailing_counter + 1) % this.trailing_frequency;
        if(this.trailing_counter == 0)
        {
          var trail = new Sprite_Base(this.viewport);
          trail.bitmap = this.bitmap;
          trail.src_rect_set(src_rect);
          trail.x = this.x; trail.y = this.y; trail.ox = this.ox; trail.oy = this.oy; trail.angle = this.angle;
          trail.zoom_x = this.zoom_x; trail.zoom_y = this.zoom_y;
          trail.z = this.z;
          trail.visible = true;
          trail.opacity = 128;
          if(this.trail_lifes == null)
          {
            // The capacity is the number of trails that can be alive at once: a life of 20 with a
            // frequency of 4 gives 6.
            this.trail_lifes = new List<int>((trailing_life / this.trailing_frequency) + 1);
            this.trail_sprites = new List<Sprite>();
          }
          this.trail_lifes.Add(this.trailing_life);
          this.trail_sprites.Add(trail);
        }
      }
      if(this.trail_sprites != null && this.trail_sprites.Count > 0)
      {
        for(int i = 0; i < this.trail_sprites.Count; i++)
        {
          // Post-decrement: a trail is removed on the frame its stored life reaches 0 or below, so
          // it lives trailing_life + 1 frames.
          var life = this.trail_lifes[i]--;
          if(life <= 0)
          {
            var spr = this.trail_sprites[i];
            spr.bitmap = null;
            spr.dispose();
            this.trail_lifes.RemoveAt(i);
            this.trail_sprites.RemoveAt(i);
            i--;
          }
        }
      }
    }
    /// <summary>
    /// méthode mettant à jour l'effet de blanchiment du sprite
    /// </summary>
    public void update_whiten()
    {
      // Whiten starts at alpha 118 and falls by 10 each frame, reaching 0 on the last frames;
      // translucency turns on only above 32.
      int whiten_alpha = System.Math.Max(128 - (16 - this.effect_duration) * 10, 0);
      this.color = new Color(255f, 255f, 255f, (float)whiten_alpha);
      this.translucency = this.color.alpha > 32;
    }
    /// <summary>
    /// méthode mettant à jour l'effet de clignotement du sprite
    /// </summary>
    public void update_blink()
    {
      // Blink alternates 5 frames visible and 5 hidden.
      this.opacity = this.effect_duration % 10 < 5 ? 255 : 0;
    }
    /// <summary>
    /// méthode mettant à jour l'effet d'apparition du sprite
    /// </summary>
    public void update_appear()
    {	
      // Opacity rises by 16 each frame: 16 on the first frame and 256 on the last.
      this.opacity = (16 - this.effect_duration) * 16;
    }
    /// <summary>
    /// méthode mettant à jour l'effet de disparition du sprite
    /// </summary>
    public void update_disappear()
    {
      // Opacity falls from 246 by 10 each frame over 32 frames, reaching 0 and below in the final
      // frames.
      this.opacity = 256 - (32 - this.effect_duration) * 10;
    }
    /// <summary>
    /// méthode mettant à jour l'effet d'explosion du sprite
    /// </summary>
    public void update_collapse()
    {
      this.blend_type = SpriteBlend.Add;
      this.color = new Color(255f, 128f, 128f, 128f);
      // The 42 base makes the fade start at 172 and drop by 7 each frame over the 60 frames; the
      // character's own opacity copies the result.
      this.opacity = 256 - (42 - this.effect_duration) * 7;
      this.character.opacity = this._opacity;
    }
    /// <summary>
    /// méthode mettant à jour l'effet d'explosion du sprite
    /// </summary>
    public void update_boss_collapse()
    {
      // The shake adds -2 or +2 to the centred origin on alternating frames.
      this.ox = this.cw / 2 + (this.flex == true ? 1 : 0) + this.effect_duration % 2 * 4 - 2;
      this.blend_type = SpriteBlend.Normal;
      this.color = new Color(255f, 255f, 255f, 255f);
      this.opacity = 255;
      ++this.boss_animation_hless;
    }
    /// <summary>
    /// méthode mettant à jour l'effet d'explosion du sprite
    /// </summary>
    public void update_instant_collapse()
    {
      this.opacity = 0;
    }
    /// <summary>
    /// récupère les informations d'ancrage du sprite
    /// </summary>
    /// <param name="anchorType">type de point d'ancrage</param>
    /// <returns>position du point d'ancrage</returns>
    override internal Point get_anchor(AnchorType anchorType)
    {
      if(this.battlecharacter == null || this.battlecharacter.battler == null)
        return base.get_anchor(anchorType);
      var anchors = this.battlecharacter.battler.get_anchor(anchorType);
      if(anchors == null)
        return base.get_anchor(anchorType);
      // Anchors are indexed by character index, facing (direction 2, 4, 6, 8 giving 0 to 3) and a
      // pattern slot of 1 or 2 derived from the pattern.
      var anchor = anchors[this.character.character_index, this.character.direction / 2 - 1, (this.character.pattern - 1) % 2 + 1];
      return new Point((int)anchor.x, (int)anchor.y);
    }
    #endregion
  }
}
