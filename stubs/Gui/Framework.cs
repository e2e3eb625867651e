// Gui framework stand-in: widgets, elements, state life cycle and change notification.
using Gui.Sound;
using Gui.Widgets.Animations;
using Gui.Widgets.Overlay;

namespace Gui.Widgets.Framework
{
    public abstract class Key { }

    public sealed class ValueKey<T> : Key
    {
        public T Value { get; }
        public ValueKey(T value) { Value = value; }
        public override bool Equals(object obj) => obj is ValueKey<T> k && EqualityComparer<T>.Default.Equals(Value, k.Value);
        public override int GetHashCode() => Value?.GetHashCode() ?? 0;
    }

    /// <summary>An immutable description of part of the interface; the stand-in keeps its arguments.</summary>
    public abstract class Widget
    {
        public Key Key { get; }
        protected Widget(Key key = null) { Key = key; }

        /// <summary>The widgets this one holds directly (its child or children).</summary>
        protected internal virtual IEnumerable<Widget> HostChildren() => [];

        internal static bool CanUpdate(Widget a, Widget b) => a.GetType() == b.GetType() && Equals(a.Key, b.Key);
    }

    /// <summary>A widget that wraps one child and only keeps its own arguments beside it.</summary>
    public abstract class WrapperWidget(Widget child, Key key = null) : Widget(key)
    {
        public Widget Child { get; } = child;
        protected internal override IEnumerable<Widget> HostChildren() => [Child];
    }

    public abstract class StatelessWidget : Widget
    {
        protected StatelessWidget(Key key = null) : base(key) { }
        public abstract Widget Build(BuildContext context);
    }

    public abstract class StatefulWidget : Widget
    {
        protected StatefulWidget(Key key = null) : base(key) { }
        public abstract State CreateState();
    }

    public abstract class State
    {
        public Element Element { get; internal set; }
        public bool Mounted => Element != null && !Element.Defunct;
        internal Widget WidgetBase { get; set; }

        public virtual void InitState() { }
        public abstract Widget Build(BuildContext context);
        public virtual void Dispose() { }
        internal virtual void UpdateWidgetBase(Widget oldWidget) { }

        public void SetState(Action fn)
        {
            fn?.Invoke();
            Element?.MarkNeedsBuild();
        }
    }

    public abstract class State<T> : State where T : StatefulWidget
    {
        public T Widget => (T)WidgetBase;
        public virtual void UpdateWidget(T oldWidget) { }
        internal override void UpdateWidgetBase(Widget oldWidget) => UpdateWidget((T)oldWidget);
    }

    public class BuildContext
    {
        public Widget Widget { get; }
        public Element Element { get; }
        public BuildContext(Widget widget, Element element) { Widget = widget; Element = element; }
        public ISoundPlayer GetSoundPlayer() => new SoundPlayer(Element?.Owner?.Capi);
    }

    /// <summary>
    /// A widget's place in the built tree: keeps the State of a stateful widget and the elements of
    /// the widgets it built or holds, and reuses them when a rebuild gives a widget of the same type.
    /// </summary>
    public class Element
    {
        public Widget Widget { get; private set; }
        public Element Parent { get; private set; }
        public BuildOwner Owner { get; private set; }
        public State State { get; private set; }
        public RenderObject RenderObject { get; private set; }
        internal List<Element> Children { get; } = [];
        internal bool Defunct;
        internal bool Dirty;
        private readonly List<IListenable> _listening = [];

        internal Element(Widget widget) { Widget = widget; }

        internal void Mount(Element parent, BuildOwner owner)
        {
            Parent = parent;
            Owner = owner;
            if (Widget is RenderObjectWidget rw) RenderObject = rw.CreateRenderObject();
            if (Widget is StatefulWidget sw)
            {
                State = sw.CreateState();
                State.WidgetBase = Widget;
                State.Element = this;
                State.InitState();
            }
            Rebuild();
        }

        internal void MountAsRoot(BuildOwner owner) => Mount(null, owner);

        internal void Update(Widget newWidget)
        {
            var old = Widget;
            Widget = newWidget;
            if (RenderObject != null) ((RenderObjectWidget)newWidget).UpdateRenderObject(RenderObject);
            if (State != null)
            {
                State.WidgetBase = newWidget;
                State.UpdateWidgetBase(old);
            }
            Rebuild();
        }

        public void MarkNeedsBuild()
        {
            if (Defunct) return;
            Dirty = true;
            if (Owner != null) Owner.Schedule(this);
            else Rebuild();
        }

        internal void Rebuild()
        {
            if (Defunct) return;
            Dirty = false;
            if (Widget is Basic.IAssetImage image) Gui.Rendering.SkiaAssetLoader.ReadImage(Owner?.Capi, image.Domain, image.File);
            var context = new BuildContext(Widget, this);
            IEnumerable<Widget> built = Widget switch
            {
                StatefulWidget => [State.Build(context)],
                StatelessWidget sl => [sl.Build(context)],
                IBuilderWidget b => [b.BuildChild(context)],
                _ => Widget.HostChildren(),
            };
            Listen(Widget is IListeningWidget lw ? lw.Listenables : []);
            UpdateChildren(built.Where(w => w != null).ToList());
        }

        private void Listen(IEnumerable<IListenable> sources)
        {
            var wanted = sources.Where(s => s != null).ToList();
            foreach (var s in _listening.Except(wanted).ToList()) { s.RemoveListener(MarkNeedsBuild); _listening.Remove(s); }
            foreach (var s in wanted.Except(_listening).ToList()) { s.AddListener(MarkNeedsBuild); _listening.Add(s); }
        }

        private void UpdateChildren(List<Widget> widgets)
        {
            var old = Children.ToList();
            var used = new bool[old.Count];
            Children.Clear();
            for (int n = 0; n < widgets.Count; n++)
            {
                var w = WidgetTransformerRegistry.Apply(widgets[n]);
                int i = w.Key != null
                    ? old.FindIndex(e => Equals(e.Widget.Key, w.Key))
                    : n < old.Count && old[n].Widget.Key == null ? n : -1;
                if (i >= 0 && !used[i] && Widget.CanUpdate(old[i].Widget, w))
                {
                    used[i] = true;
                    Children.Add(old[i]);
                    old[i].Update(w);
                }
                else
                {
                    var e = new Element(w);
                    Children.Add(e);
                    e.Mount(this, Owner);
                }
            }
            for (int i = 0; i < old.Count; i++)
                if (!used[i]) old[i].Unmount();
        }

        internal void Unmount()
        {
            if (Defunct) return;
            foreach (var c in Children) c.Unmount();
            Children.Clear();
            Listen([]);
            Defunct = true;
            State?.Dispose();
        }

        /// <summary>This element and every element below it, depth first.</summary>
        internal IEnumerable<Element> Walk()
        {
            yield return this;
            foreach (var c in Children)
                foreach (var d in c.Walk()) yield return d;
        }
    }

    /// <summary>Something that builds its one child from a callback (the builders).</summary>
    internal interface IBuilderWidget { Widget BuildChild(BuildContext context); }

    /// <summary>A widget that rebuilds when one of its listenables notifies.</summary>
    internal interface IListeningWidget { IEnumerable<IListenable> Listenables { get; } }

    /// <summary>Owns one window's element tree: runs the rebuilds marked dirty and hands out tickers.</summary>
    public class BuildOwner
    {
        internal Vintagestory.API.Client.ICoreClientAPI Capi { get; }
        private readonly TickerProvider _tickers;
        private readonly List<Element> _dirty = [];
        private bool _building;
        internal OverlayState Overlay { get; }
        internal OpenTK.Mathematics.Vector2? LayoutSize { get; set; }

        internal BuildOwner(Vintagestory.API.Client.ICoreClientAPI capi)
        {
            Capi = capi;
            _tickers = new TickerProvider(capi);
            Overlay = new OverlayState(this);
        }

        public ITickerProvider GetTickerProvider() => _tickers;
        public Gui.Widgets.Input.FocusManager FocusManager { get; } = new();
        internal Gui.Core.Windowing.IWindowHost Host { get; set; }
        public Gui.Core.Windowing.IWindowHost GetWindowHost() => Host;

        internal Element Root { get; private set; }

        internal void MountRoot(Widget widget)
        {
            Root = new Element(WidgetTransformerRegistry.Apply(widget));
            Build(() => Root.Mount(null, this));
        }

        internal void Schedule(Element element)
        {
            if (!_dirty.Contains(element)) _dirty.Add(element);
            if (!_building) Build(null);
        }

        private void Build(Action first)
        {
            _building = true;
            try
            {
                first?.Invoke();
                while (_dirty.Count > 0)
                {
                    var e = _dirty[0];
                    _dirty.RemoveAt(0);
                    if (e.Dirty && !e.Defunct) e.Rebuild();
                }
            }
            finally { _building = false; }
        }

        internal void Unmount()
        {
            Overlay.Clear();
            Root?.Unmount();
            Root = null;
            _tickers.Dispose();
        }

        /// <summary>Every live element: the window's tree, then the overlay entries on top.</summary>
        internal IEnumerable<Element> Roots() => new[] { Root }.Concat(Overlay.EntryElements).Where(e => e != null);
    }

    public interface IListenable
    {
        void AddListener(Action listener);
        void RemoveListener(Action listener);
    }

    public class ChangeNotifier : IListenable, IDisposable
    {
        private List<Action> _listeners = [];
        public void AddListener(Action listener) => _listeners?.Add(listener);
        public void RemoveListener(Action listener) => _listeners?.Remove(listener);
        protected bool HasListeners => _listeners?.Count > 0;

        public void NotifyListeners()
        {
            if (_listeners == null) return;
            foreach (var l in _listeners.ToList()) l();
        }

        public virtual void Dispose() => _listeners = null;
    }

    public class ValueNotifier<T> : ChangeNotifier
    {
        private T _value;
        public ValueNotifier(T value) { _value = value; }
        public T Value
        {
            get => _value;
            set { if (EqualityComparer<T>.Default.Equals(_value, value)) return; _value = value; NotifyListeners(); }
        }
    }

    public class ListenableBuilder : Widget, IBuilderWidget, IListeningWidget
    {
        public IListenable Listenable { get; }
        public Func<BuildContext, Widget> Builder { get; }
        public ListenableBuilder(IListenable listenable, Func<BuildContext, Widget> builder, Key key = null) : base(key)
        {
            Listenable = listenable;
            Builder = builder;
        }
        Widget IBuilderWidget.BuildChild(BuildContext context) => Builder(context);
        IEnumerable<IListenable> IListeningWidget.Listenables => [Listenable];
    }
}
