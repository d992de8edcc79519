/*
 * Gives drawable items a stable draw order and ties each one either to a viewport or to the global
 * Graphics list. Ordering compares translucency first, then z, then a creation counter, so items
 * that are otherwise equal keep the order they were made in. Setting viewport moves the item
 * between containers and pushes the same viewport down to any child items. dispose and detach undo
 * that registration, and the attached flag records whether there is a registration to undo.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using PELRILOR.Base;
using PELRILOR.Drawing;

namespace PELRILOR.Drawing
{
  public class SortableGraphicItem : IComparable<SortableGraphicItem>, IHasViewport
  {
    /// <summary>
    /// Shared counter across all instances; each new item takes the current value and bumps it, so
    /// later items sort after earlier ones with the same translucency and z.
    /// </summary>
    protected static int max_priority;
    public int incremental_value;
    protected int _z;
    protected bool _translucency;
    protected Viewport _viewport;

    private List<IHasViewport> _children;
    protected bool _disposed;
    /// <summary>
    /// True once viewport has been assigned at least once, meaning the item sits in a viewport's
    /// list or in Graphics; detach sets it back to false.
    /// </summary>
    internal bool attached;
    public virtual bool translucency
    {
      get
      {
        return _translucency;
      }
      set
      {
        _translucency = value;
      }
    }

    public SortableGraphicItem()
    {
      incremental_value = max_priority++;
    }

    public virtual int z
    {
      get
      {
        return _z;
      }

      set
      {
        _z = value;
      }
    }

    /// <summary>
    /// A null argument sorts first. Opaque items (false) come before translucent ones (true), then
    /// lower z first, then lower incremental_value; e.g. two opaque items both at z 5 created as 7
    /// and 9 order 7 then 9.
    /// </summary>
    public virtual int CompareTo(SortableGraphicItem vp2)
    {
      if (vp2 == null) return 1;
      if (vp2 != null && _translucency != vp2.translucency) return translucency.CompareTo(vp2._translucency);

      if (vp2.z != z)
      {
        return z.CompareTo(vp2.z);
      }
      else
      {
        return incremental_value.CompareTo(vp2.incremental_value);
      }

    }
    #region ViewPort Management
    public Viewport viewport
    {
      get
      {
        return _viewport;
      }
      set
      {
        //control attach/dettach to graphics
        if (attached)
        {
          // Reassigning the same viewport while attached returns early so the item is not added
          // twice.
          if (_viewport == value) return;
          // Removes the item from its old container first: the current viewport, or the global
          // Graphics list when the item had no viewport.
          if (_viewport != null) _viewport.Remove(this);
          else Graphics.removeItem(this);
        }

        _viewport = value;
        // A null viewport means the item is registered directly with Graphics.
        if (_viewport != null) _viewport.Add(this);
        else Graphics.addItem(this);
        // Children are updated only after _viewport is set, since on_viewport_changed reads it.
        on_viewport_changed();
        attached = true;
      }
    }
    #region SPRITE MANAGEMENT
    protected virtual void on_viewport_changed()
    {
      if (_children == null) return;
      foreach (var spr in _children)
        spr.viewport = _viewport;
    }
    public IEnumerable<IHasViewport> children
    {
      get
      {
        // Callers should check has_children first: _children stays null until a child is added,
        // and enumerating a null list throws.
        foreach (var gv in _children)
        {
          yield return gv;
        }
      }
    }

    public bool has_children
    {
      get
      {
        return _children != null && _children.Count > 0;
      }
    }

    /// <summary>
    /// Disposes each child not already disposed, then drops the list so has_children turns false
    /// and the next add_child starts a new list.
    /// </summary>
    public void dispose_children()
    {
      if (_children != null && _children.Count > 0)
      {
        foreach (var child in _children)
          if (!child.disposed) child.dispose();
        _children.Clear();
        _children = null;
      }
    }

    public void cleanup_disposed_children()
    {
      if (_children == null) return;
      if (_children.Count == 0) return;
      _children.RemoveAll((x) => x.disposed);
    }

    public void add_child(IHasViewport child)
    {
      if (_children == null) _children = new List<IHasViewport>();
      // When already attached, the child takes this item's viewport at once; otherwise it gets it
      // later through on_viewport_changed.
      if (attached) child.viewport = _viewport;
      _children.Add(child);
    }
    public void add_children(IEnumerable<IHasViewport> childs)
    {
      if (_children == null) _children = new List<IHasViewport>();
      if (attached)
        foreach (var child in childs)
          child.viewport = _viewport;
      _children.AddRange(childs);
    }

    /// <summary>
    /// Falls back to the render size when the item is drawn straight through Graphics.
    /// </summary>
    public int viewport_width { get { if (viewport == null) return GraphicSettings.render_width; return viewport.width; } }
    public int viewport_height { get { if (viewport == null) return GraphicSettings.render_height; return viewport.height; } }
    #endregion

    #endregion

    #region IDisposable interface

    public bool disposed { get { return _disposed; } }
    /// <summary>
    /// Disposing twice throws ObjectDisposedException here; Sprite overrides this to return quietly
    /// instead.
    /// </summary>
    public virtual void dispose()
    {
      if (_disposed)
        throw new ObjectDisposedException(GetType().ToString());
      _disposed = true;

      detach();
    }

    internal void detach()
    {
      if (attached)
      {
        // If the viewport is in the middle of disposing, the item is left in it and _viewport is
        // kept, but attached still becomes false.
        if (_viewport == null) Graphics.removeItem(this);
        else if (!_viewport.disposing)
        {
          _viewport.Remove(this);
          // A viewport flagged auto_dispose is disposed once its last item leaves.
          if (_viewport.empty && _viewport.auto_dispose)
            _viewport.dispose();
          _viewport = null;
        }
        attached = false;
      }
    }
    #endregion
    #region STATICS

    /// <summary>
    /// Null and disposed items both count as invalid; a disposed one is also logged through MyDebug
    /// with an exception naming its type, thrown and caught locally so it carries a stack trace.
    /// </summary>
    public static bool Valid(SortableGraphicItem popup_window)
    {
      if (popup_window == null) return false;
      if (popup_window.disposed)
      {
        try
        {
          throw new Exception("Unexpected disposed Window of type " + popup_window.GetType().Name);
        }
        catch (Exception ex)
        {
          MyDebug.LogError(8, null, ex);
        }
        return false;
      }
      return true;
    }
    #endregion
  }


}
