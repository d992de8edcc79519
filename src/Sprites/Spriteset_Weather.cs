using System;
using System.Linq;
using PELRILOR.Base;
using Color = PELRILOR.Base.Color;
using PELRILOR.Drawing;
using PELRILOR.Rpg;

namespace PELRILOR.Sprites
{
    /// <summary>
    /// Classe gérant les différents sprites à l'affichage effectuants
    /// divers effet météo
    /// </summary>
    public class Spriteset_Weather
    {
        /// <summary>
        /// Type de météo à l'affichage
        /// </summary>
        internal WeatherType type;
        /// <summary>
        /// origin X de tous les sprites
        /// </summary>
        internal int ox;
        /// <summary>
        /// origin Y de tous les sprites
        /// </summary>
        internal int oy;
        #region rain & storm variable
        /// <summary>
        /// Direction de la pluie/orage
        /// </summary>
        private bool right = true;
        #endregion
        #region assets for weather generation
        private float _power;
        /// <summary>
        /// Lorsque les particules de météo ne sont pas affichées sur tiles
        /// elles sont affichées sur cette viewport (rain, storm, snow)
        /// </summary>
        private Viewport viewport;
        /// <summary>
        /// Lorsque les particules de météo ne sont pas affichées sur le dessus de tout
        /// elles sont affichées sur cette viewport (fog)
        /// </summary>
        private Viewport viewport_tiles;
        /// <summary>
        /// liste des particules/sprites affichées
        /// </summary>
        private RList<Sprite> sprites;
        /// <summary>
        /// image de la pluie
        /// </summary>
        private Bitmap rain_bitmap;
        /// <summary>
        /// image de l'orage
        /// </summary>
        private Bitmap storm_bitmap;
        /// <summary>
        /// image de la neige
        /// </summary>
        private Bitmap snow_bitmap;
        /// <summary>
        /// image des nuages
        /// </summary>
        private Bitmap fog_bitmap;
        #endregion
        /// <summary>
        /// Création de la classe
        /// </summary>
        /// <param name="viewport_above">Viewport hors Tilemap (objet ne prenant pas en compte les setting d'un eventuel sprite_effect)</param>
        /// <param name="viewport_tiles">Viewport Tilemap (objet prenant en compte les setting d'un eventuel sprite_effect)</param>
        internal Spriteset_Weather(Viewport viewport_above, Viewport viewport_tiles)
        {
            // viewport_above receives rain, storm and snow particles; viewport_tiles receives only
            // fog, so fog follows the tilemap's settings while precipitation stays on top.
            this.viewport = viewport_above;
            this.viewport_tiles = viewport_tiles;
            // Members are reset before the bitmaps are built; the rain and storm images read the
            // current direction, which starts as rightward.
            this.init_members();
            this.create_rain_bitmap();
            this.create_storm_bitmap();
            this.create_snow_bitmap();
            this.create_fog_bitmap();
        }
        /// <summary>
        /// Initialisation des variables de la classe
        /// </summary>
        public void init_members()
        {
            this.type = WeatherType.none;
            this.ox = 0;
            this.oy = 0;
            this._power = 0;
            this.sprites = new RList<Sprite>();
        }
        /// <summary>
        /// Libération des ressources
        /// </summary>
        public void dispose()
        {
            // Every particle is disposed before the list is emptied, so no sprite stays on a
            // viewport after the set is released.
            this.sprites.each(sprite => { sprite.bitmap = null; sprite.dispose(); });
            this.sprites.Clear();
            // fog_bitmap is not disposed here; it comes from GraphicCache.system rather than being
            // created by this class.
            this.rain_bitmap.dispose();
            this.storm_bitmap.dispose();
            this.snow_bitmap.dispose();
            this.viewport = null;
            this.viewport_tiles = null;
        }
        #region color particles (glitchy)
        /// <summary>
        /// Couleur 1 des particules
        /// </summary>
        internal Color particle_color1 { get { return new Color(255, 255, 255, 192); } }
        /// <summary>
        /// Couleur 2 des particules
        /// </summary>
        internal Color particle_color2 { get { return new Color(255, 255, 255, 96); } }
        #endregion
        #region bitmap generator
        /// <summary>
        /// Création de l'image de la pluie
        /// </summary>
        public void create_rain_bitmap()
        {
          // The rain image is 7 pixels wide and 42 high: seven 1x6 segments, each shifted one
          // column, give a slanted streak.
          this.rain_bitmap = new Bitmap(7, 42);
          if(this.right)
          {
            // Segment i sits at column i and rows i*6 to i*6+5, so the streak leans right going
            // down; for example i = 3 fills column 3, rows 18 to 23.
            7.Times(i => this.rain_bitmap.fill_rect(i, i*6, 1, 6, this.particle_color1));
          }else
          {
            // The mirrored column 6-i makes the streak lean left; it must match the sign of the x
            // step in update_sprite_rain.
            7.Times(i => this.rain_bitmap.fill_rect(6-i, i*6, 1, 6, this.particle_color1));
          }
        }
        /// <summary>
        /// Création de l'image de l'orage
        /// </summary>
        public void create_storm_bitmap()
        {
          // 32 steps of 2 rows give 64 rows; the three columns i, i+1 and i+2 reach 33 at most,
          // hence a width of 34.
          this.storm_bitmap = new Bitmap(34, 64);
          if(this.right)
          {
            32.Times(i =>
            {
              // Each row has a faint pixel on both sides of an opaque centre pixel, which softens
              // the diagonal.
              storm_bitmap.fill_rect(2+i, i*2, 1, 2, particle_color2);
              storm_bitmap.fill_rect(1+i, i*2, 1, 2, particle_color1);
              storm_bitmap.fill_rect(i, i*2, 1, 2, particle_color2);
            });
          }else
          {
            32.Times(i =>
            {
              // Mirror of the right-leaning pattern: 33-i is the rightmost column on the first row
              // and falls to 2 on the last.
              storm_bitmap.fill_rect(33-i, i*2, 1, 2, particle_color2);
              storm_bitmap.fill_rect(32-i, i*2, 1, 2, particle_color1);
              storm_bitmap.fill_rect(31-i, i*2, 1, 2, particle_color2);
            });
          }
          
        }
        /// <summary>
        /// Création de l'image de la neige
        /// </summary>
        public void create_snow_bitmap()
        {
          this.snow_bitmap = new Bitmap(6, 6);
          // Two overlapping faint rectangles form a 6x6 plus shape with the corners cut; the
          // opaque rectangles below form its brighter core.
          this.snow_bitmap.fill_rect(0, 1, 6, 4, this.particle_color2);
          this.snow_bitmap.fill_rect(1, 0, 4, 6, this.particle_color2);
          this.snow_bitmap.fill_rect(1, 2, 4, 2, this.particle_color1);
          this.snow_bitmap.fill_rect(2, 1, 2, 4, this.particle_color1);
        }
        /// <summary>
        /// Création de l'image des nuages
        /// </summary>
        public void create_fog_bitmap()
        {
          // Clouds use a shared cached image rather than a generated one.
          this.fog_bitmap = GraphicCache.system("_tx_clouds");
        }
        #endregion
        /// <summary>
        /// Modification du power (du nombre de particules)
        /// </summary>
        internal float power
        {
          set
          {
            // _power must be stored before the two counts are taken, because sprite_max is derived
            // from it.
            this._power = value;
            (this.sprite_max - this.sprites.Count).Times(this.add_sprite);
            (this.sprites.Count - this.sprite_max).Times(this.remove_sprite);
          }
        }
        /// <summary>
        /// Nombre de particules maximales affichées
        /// </summary>
        internal int sprite_max { get { return this.type == WeatherType.fog ? (int)(this._power * 4) : (int)(this._power * 10); } }
        /// <summary>
        /// Ajout d'une particule à affichée
        /// </summary>
        public void add_sprite()
        {
          var sprite = Sprite.Create();
          sprite.viewport = this.viewport;
          // New particles start invisible; opacity below the recycle threshold makes the first
          // update place them with create_new_particle.
          sprite.opacity = 0;
          this.sprites.push(sprite);
        }
        /// <summary>
        /// Enlève une particule de l'affichage
        /// </summary>
        public void remove_sprite()
        {
          // pop may return null on an empty list, hence the check.
          var sprite = this.sprites.pop();
          if (sprite != null)
          {
            // The bitmap is detached first so the shared weather image is not released together
            // with the particle.
            sprite.bitmap = null;
            sprite.dispose();
          }
        }
        /// <summary>
        /// Mise à jour des sprites
        /// </summary>
        public void update()
        {
          // Particles are left untouched once the above viewport is disposed, since rain, storm
          // and snow are placed using its size.
          this.update_screen();
          if(this.viewport.disposed) 
            return;
          foreach(var sprite in this.sprites)
            this.update_sprite(sprite);
        }
        /// <summary>
        /// Mise à jour information d'écran
        /// </summary>
        public void update_screen()
        {
        }
        /// <summary>
        /// Assombrissement en fonction du type de météo
        /// </summary>
        internal int dimness
        {
          get
          {
            // Scales linearly with power: a power of 5 gives a dimness of 30.
            return (int)(this._power * 6);
          }
        }
        /// <summary>
        /// Mise à jour d'une particule
        /// </summary>
        /// <param name="sprite">particule à mettre à jour</param>
        public void update_sprite(Sprite sprite)
        {
          switch(this.type)
          {
            case WeatherType.rain:
              this.update_sprite_rain(sprite);
              // A particle fades by 12 each frame; once below 64 it is respawned at a new random
              // place instead of being destroyed.
              if(sprite.opacity < 64)
              {
                this.create_new_particle(sprite);
              }
              break;
            case WeatherType.storm:
              this.update_sprite_storm(sprite);
              if(sprite.opacity < 64)
              {
                this.create_new_particle(sprite);
              }
              break;
            case WeatherType.snow:
              this.update_sprite_snow(sprite);
              if(sprite.opacity < 64)
              {
                this.create_new_particle(sprite);
              }
              break;
            case WeatherType.fog:
              this.update_sprite_fog(sprite);
              // Wrapping uses the zoomed size, so a cloud only reappears on the other side once it
              // has fully left the render area.
              int width = (int)(sprite.width * sprite.zoom_x);
              int height = (int)(sprite.height * sprite.zoom_y);
              if(sprite.x > this.ox + GraphicSettings.render_width)
                sprite.x = this.ox - width;
              if(sprite.x < this.ox - width)
                sprite.x = this.ox + GraphicSettings.render_width;
              if(sprite.y > this.oy + GraphicSettings.render_height)
                sprite.y = this.oy - height;
              if(sprite.y < this.oy - height)
                sprite.y = this.oy + GraphicSettings.render_height;
              // tag[1] is the opacity step; it becomes negative only after the cloud has peaked,
              // so a cloud is recycled only while fading out, not while fading in.
              if((sprite.tag as int[])[1] < 0 && sprite.opacity < 24)
                this.create_new_particle(sprite);
              break;
          }
        }
        /// <summary>
        /// Mise à jour d'une particule de type fog (nuage)
        /// </summary>
        /// <param name="sprite">particule à mettre à jour</param>
        private void update_sprite_fog(Sprite sprite)
        {
          // The first time a sprite turns into fog it is positioned and tagged first, since the
          // tag read below is created by create_new_particle.
          if(sprite.bitmap != this.fog_bitmap)
          {
            this.create_new_particle(sprite);
            if(sprite.bitmap != null)
              sprite.bitmap.references--;
            sprite.bitmap = this.fog_bitmap;
            this.fog_bitmap.references++;
          }
          if(sprite.viewport != this.viewport_tiles)
          {
            sprite.viewport = this.viewport_tiles;
          }
          var tag = sprite.tag as int[];
          // tag[2] counts frames between moves: the cloud shifts one pixel in direction tag[0]
          // every 5 frames.
          --tag[2];
          if(tag[2] < 0)
          {
            sprite.x += tag[0];
            tag[2] = 4;
          }
          // Opacity changes on about one frame in four, which slows the fade.
          if(GM.rand(4) == 0)
          {
            sprite.opacity += tag[1];
            // Past 196 the step is negated, and the cloud then fades until the recycle test in
            // update_sprite succeeds.
            if(sprite.opacity > 196)
              tag[1] = -tag[1];
          }
        }
        /// <summary>
        /// Mise à jour d'une particule de type rain (pluie)
        /// </summary>
        /// <param name="sprite">particule à mettre à jour</param>
        public void update_sprite_rain(Sprite sprite)
        {
          // The image is swapped only when the type changed, which keeps the reference count from
          // growing each frame.
          if(sprite.bitmap != this.rain_bitmap)
          {
            if(sprite.bitmap != null)
              sprite.bitmap.references--;
            sprite.bitmap = this.rain_bitmap;
            this.rain_bitmap.references ++;
          }
          // The drift of one pixel per frame matches the slant drawn in create_rain_bitmap.
          if(this.right)
            sprite.x += 1;
          else
            sprite.x -= 1;
          sprite.y += 6;
          sprite.opacity -= 12;
        }
        /// <summary>
        /// Mise à jour d'une particule de type storm (orage)
        /// </summary>
        /// <param name="sprite">particule à mettre à jour</param>
        public void update_sprite_storm(Sprite sprite)
        {
          if(sprite.bitmap != this.storm_bitmap)
          {
            if(sprite.bitmap != null)
              sprite.bitmap.references--;
            sprite.bitmap = this.storm_bitmap;
            this.storm_bitmap.references ++;
          }
          // Storm moves three pixels sideways per frame against six down, steeper in x than rain,
          // matching the two-rows-per-column slant of its image.
          if(this.right)
            sprite.x += 3;
          else
            sprite.x -= 3;
          sprite.y += 6;
          sprite.opacity -= 12;
        }
        /// <summary>
        /// Mise à jour d'une particule de type snow (neige)
        /// </summary>
        /// <param name="sprite">particule à mettre à jour</param>
        public void update_sprite_snow(Sprite sprite)
        {
          // Snow assigns its image every frame without touching reference counts, unlike rain and
          // storm.
          sprite.bitmap = this.snow_bitmap;
          sprite.x -= 1;
          sprite.y += 3;
          sprite.opacity -= 12;
        }
        /// <summary>
        /// Création (recyclage) d'une particule
        /// </summary>
        /// <param name="sprite">Particule à créé (recycler)</param>
        public void create_new_particle(Sprite sprite)
        {
          if(this.type == WeatherType.fog)
          {
            int attempts = (this.viewport.width / 64) * (this.viewport.height / 64);
            do
            {
              // Positions fall on a 64 pixel grid offset by the scroll origin; the loop retries
              // until no other particle is within 64 pixels, at most once per grid cell.
              sprite.x = GM.rand(this.viewport.width / 64) * 64 - sprite.height / 2 + this.ox;
              sprite.y = GM.rand(this.viewport.height / 64) * 64 - sprite.height / 2 + this.oy;
            }
            while(this.sprites.Any(os => os != sprite && os.distance_from(sprite) < 64) && --attempts > 0);
            // Fog z is 3 to 7 and zoom is 1, 1.25, 1.5 or 1.75, which varies depth and size
            // between clouds.
            sprite.z = 3 + GM.rand(5);
            sprite.zoom_x = sprite.zoom_y = 1f + GM.rand(4) * 0.25f;
            sprite.verticality = 0.05f;
            sprite.viewport = this.viewport_tiles;
            sprite.opacity = 24;
            sprite.translucency = true;
            int sign = GM.rand(2) * 2 - 1;
            int speed = GM.rand(3) + 1;
            // The tag layout is {direction of -1 or 1, opacity step of 1 to 3, frame counter}, and
            // update_sprite_fog relies on it.
            sprite.tag = new int[] { sign, speed, 0 };
          }else
          {
            if(this.right)
            {
              // x spans -100 to width-1 around ox, so a particle can start off screen to the left
              // and drift in.
              sprite.x = GM.rand(this.viewport.width + 100) - 100 + ox;
            }else
            {
              sprite.x = GM.rand(this.viewport.width + 100) - 100 + ox;
            }
            // y starts up to 200 pixels above the top so particles fall into view.
            sprite.y = GM.rand(this.viewport.height + 200) - 200 + oy;
            sprite.z = 200;
            sprite.zoom_x = sprite.zoom_y = 1f;
            sprite.verticality = 0.00f;
            sprite.viewport = this.viewport;
            // A new precipitation particle starts at opacity 160 to 255, which gives about 8 to 16
            // frames before it drops below 64.
            sprite.opacity = (byte)(160 + GM.rand(96));
            sprite.translucency = false;
            // The tag is cleared because only fog particles use it.
            sprite.tag = null;
          }
        }
        /// <summary>
        /// Fonction appelée lors de scrolling
        /// </summary>
        /// <param name="dx">changement de position X</param>
        /// <param name="dy">changement de position Y</param>
        internal void transform_particles(float dx, float dy)
        {
          foreach(Sprite sprite in this.sprites)
          {
            // Scroll deltas are truncated, so fractional scrolling of less than one pixel does not
            // move particles.
            sprite.x += (int)dx;
            sprite.y += (int)dy;
          }
        }
    }
}
