using System.Collections.Generic;
using PELRILOR.Base;
using Microsoft.Xna.Framework;
using PELRILOR.Drawing;
using PELRILOR.Rpg;

namespace PELRILOR.Sprites
{
  /// <summary>
  /// Classe étendant Sprite de base contenant des fonctions
  /// supplémentaires pour les animations et le shake
  /// </summary>
  public class Sprite_Base : Sprite
  {
    /// <summary>
    /// contient la liste des animations actuellement affichées
    /// par le sprite
    /// </summary>
    internal List<Game_Animation> _animations;
    /// <summary>
    /// contient le facteur par lequel les animations sont accélérée
    /// ou décélérées
    /// </summary>
    internal int ani_rate;
    /// <summary>
    /// liste des particules d'animations en cours de rendu
    /// </summary>
    internal List<Sprite_ParticleGenerator> partigens;
    /// <summary>
    /// sauvegarde de la position en X du sprite afin de calculer
    /// le décalage ajouté par le shake
    /// </summary>
    internal int saved_ox;
    /// <summary>
    /// puissance du mouvement du shake
    /// </summary>
    internal int shake_power;
    /// <summary>
    /// vitesse du mouvement de shake
    /// </summary>
    internal int shake_speed;
    /// <summary>
    /// durée du shake
    /// </summary>
    internal int shake_duration;
    /// <summary>
    /// position du cycle du shake
    /// </summary>
    internal int shake;
    /// <summary>
    /// direction du mouvement du shake
    /// </summary>
    internal int shake_direction;
    /// <summary>
    /// true si le sprite peut être animée
    /// (true quand le sprite à un contenu a afficher par exemple)
    /// </summary>
    public bool needs_update
    {
      // True while particle generators or animations are held; both lists are set to null once
      // empty, so this also serves as an activity flag.
      get { return this.partigens != null || this._animations != null || this.special_update; }
    }
    /// <summary>
    /// contient l'état d'un flag connaissant l'état d'update spéciaux du sprite
    /// </summary>
    private bool _special_update;
    /// <summary>
    /// propriété True/False utilisée plus tard afin de déclarer si un sprite
    /// doit être updaté.
    /// </summary>
    internal bool special_update
    {
      get { return this._special_update; }
      set { if(this._special_update != value)
        this._special_update = value; }
    }
    /// <summary>
    /// Constructeur vide de Sprite_Base
    /// </summary>
    public Sprite_Base()  : base() {  }
    /// <summary>
    /// Constructeur pouvant spécifier si le sprite doit être détaché
    /// de la listes de sprites
    /// </summary>
    /// <param name="detached">true si le sprite est détaché</param>
    public Sprite_Base(bool detached) : base(detached) { }
    /// <summary>
    /// Constructeur pouvant spécifier un viewport
    /// </summary>
    /// <param name="viewport">viewport</param>
    public Sprite_Base(PELRILOR.Drawing.Viewport viewport) : base(viewport) { }
    /// <summary>
    /// Méthode retirant les ressources utilisées
    /// </summary>
    public override void dispose()
    {
      // Animations and particle generators are released after the sprite itself is disposed.
      this.dispose_no_pool();
      this.dispose_animation();
    }
    /// <summary>
    /// Méthode principale de mise à jour du sprite.
    /// </summary>
    public override void update()
    {
      base.update();
      this.update_animation();
      this.update_animation_particles();
    }
    /// <summary>
    /// L'objet contient des animations en cours
    /// </summary>
    public bool animation
    {
      get { return this._animations != null; }
    }
    /// <summary>
    /// Lance une animation
    /// </summary>
    /// <param name="animation">animation à afficher</param>
    /// <param name="ofx">position en x de l'animation</param>
    /// <param name="ofy">position en y de l'animation</param>
    public void start_animation(Animation animation, int ofx, int ofy)
    {
      this.start_animation(animation, ofx, ofy, false);
    }
    /// <summary>
    /// Lance une animation si une propriété est à true
    /// </summary>
    /// <param name="animation">animation à afficher</param>
    /// <param name="ofx">position en x de l'animation</param>
    /// <param name="ofy">position en y de l'animation</param>
    /// <param name="mirror">true/false animation à mirroir</param>
    public virtual void start_animation(Animation animation, int ofx, int ofy, bool mirror)
    {
      if(animation == null)
      {
        this.dispose_animation();
        return;
      }
      if(this._animations == null)
      {
        this._animations = new List<Game_Animation>();
        // The base ox is saved only when the first animation starts, so the value restored by the
        // shake code is the one from before any animation.
        saved_ox = this.ox;
      }
      var _anim = new Game_Animation(this, animation);
      // The rate is fixed at 4 before each setup.
      this.set_animation_rate();
      _anim.setup(mirror, ani_rate, this, ofx, ofy);
      this._animations.Add(_anim);
    }
    /// <summary>
    /// Mise en place de la vitesse des animations
    /// </summary>
    public void set_animation_rate()
    {
      this.ani_rate = 4;
    }
    /// <summary>
    /// Méthode retirant les ressources utilisées par les animations
    /// </summary>
    public void dispose_animation()
    {
      // Each generator is disposed before its particle sprite.
      if(this.partigens != null && this.partigens.Count > 0)
      {
        for(var i = 0; i < this.partigens.Count; i++)
        {
          this.partigens[i].generator.dispose();
          this.partigens[i].dispose(false);
        }
        this.partigens.Clear();
      }
      if(this._animations == null)
        return;
      foreach(var anim in this._animations)
      {
        anim.dispose();
      }
      this._animations = null;
    }
    /// <summary>
    /// Mise à jour des animations
    /// </summary>
    public void update_animation()
    {
      if(this._animations == null)
        return;
      // Index-based loop with i-- after each removal so the next element is not skipped.
      for(var i = 0; i < this._animations.Count; i++)
      {
        var anim = this._animations[i];
        anim.update();
        if(anim.disposed)
        {
          this._animations.RemoveAt(i);
          i--;
          // When the last animation ends, the list is set to null and the end hook runs once,
          // which makes animation and needs_update false.
          if( this._animations.Count == 0)
          {
            this._animations = null;
            this.on_animation_ended();
            return;
          }
        }
      }
    }
    /// <summary>
    /// Méthode appelée lors de la fin d'une animation
    /// </summary>
    protected virtual void on_animation_ended()
    {

    }
    /// <summary>
    /// Méthode démarrant le shake du sprite
    /// </summary>
    /// <param name="power">Puissance du shake</param>
    /// <param name="speed">Vitesse du shake</param>
    /// <param name="duration">Durée du shake</param>
    public void start_shake(int power, int speed, int duration)
    {
      if(this.shake_duration > 0 || this.shake != 0)
        this.ox = this.saved_ox;
      this.saved_ox = this.ox;
      // The sign of power gives the first direction and its absolute value the amplitude; a power
      // of 0 gives direction 0 and no motion.
      this.shake_direction = System.Math.Sign(power);
      this.shake_power = System.Math.Abs(power);
      this.shake_speed = speed;
      this.shake_duration = duration;
    }
    /// <summary>
    /// Méthode retournant la position d'un point d'ancrage
    /// pour les effets ou particules
    /// </summary>
    virtual internal Point get_anchor(AnchorType anchorType)
    {
      switch(anchorType)
      {
        case AnchorType.Head:
          return new Point(0, -height);
        case AnchorType.Center:
          return new Point(0, -height/2);
        case AnchorType.Feet:
          return new Point(0, 0);
        case AnchorType.Front:
          return new Point(-width/2, 0);
        case AnchorType.Back:
          return new Point(width/2, 0);
        case AnchorType.A3:
          return new Point(0, 0);
        default:
          return new Point(0, 0);
      }
    }
    /// <summary>
    /// mise à jour du shake
    /// </summary>
    public void update_shake()
    {
      if(this.shake_duration > 0 || this.shake != 0)
      {
        var delta = this.shake_speed * this.shake_direction;
        // On the last frame, a step that would cross zero snaps shake to 0, so the sprite comes to
        // rest on its base position.
        if(this.shake_duration <= 1 && this.shake * (this.shake + delta) < 0)
          this.shake = 0;
        else
          this.shake += delta;
        if(this.shake > this.shake_power)
        {
          // Overshoot is reflected: with power 4 and shake 6, the result is 2 and the direction
          // turns negative.
          this.shake = this.shake_power - (this.shake - this.shake_power);
          this.shake_direction = -1;
        }
        if(this.shake < -this.shake_power)
        {
          this.shake = -this.shake_power - (this.shake + this.shake_power);
          this.shake_direction = 1;
        }
        this.shake_duration--;
        // The offset is applied against saved_ox, so the base position is never changed by
        // shaking.
        this.ox = this.saved_ox - this.shake;
      }
    }
    /// <summary>
    /// Méthode retirant le shake immédiatement
    /// </summary>
    public void clear_shake()
    {
      this.shake_power = 0;
      this.shake_speed = 0;
      this.shake_duration = 0;
      this.shake_direction = 1;
      this.shake = 0;
      this.ox = this.saved_ox;
    }
    /// <summary>
    /// méthode mettant à jour les particules des animations
    /// </summary>
    private void update_animation_particles()
    {
      if(this.partigens == null)
        return;
      // Generators keep emitting while animations run; afterwards they are paused and removed only
      // once their last particle has gone.
      if(this.animation)
      {
        foreach(var partigen in this.partigens)
        {
          partigen.generator.update();
          partigen.update();
        }
      }else
      {
        for(var i = 0; i < this.partigens.Count; i++)
        {
          this.partigens[i].generator.pause();
          this.partigens[i].update();
          if(this.partigens[i].particle_count == 0)
          {
            this.partigens[i].generator.dispose();
            this.partigens[i].dispose(false);
            this.partigens.RemoveAt(i);
            i--;
          }
        }
        if(this.partigens.Count == 0)
        {
          this.partigens = null;
          this.on_animation_ended();
        }
      }
    }
  }
}
