// Stands in for the Xamarin.Forms Android platform (Forms.Init, FormsApplicationActivity.LoadApplication and the page
// renderers): pages get Appearing/Disappearing and IsPlatformEnabled as a renderer gives them, alerts are written to
// standard output and answered from the answers queued here, else with their cancel button. Nothing is drawn.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Stubs.Forms
{
    public static class FormsPlatform
    {
        static readonly object Subscriber = new object();
        static readonly ConcurrentQueue<string> Answers = new ConcurrentQueue<string>();
        static readonly HashSet<Page> Visible = new HashSet<Page>();
        static MainThread _main;

        /// <summary>Each line the platform shows (pages appearing and disappearing, alerts), also written to standard output.</summary>
        public static event Action<string> Shown;

        /// <summary>As Forms.Init: the calling thread is the main thread until Run is called on another. Again, it only
        /// subscribes the alerts anew.</summary>
        public static void Init()
        {
            lock (Subscriber)
            {
                if (_main == null)
                {
                    _main = new MainThread { Thread = Thread.CurrentThread };
                    Device.PlatformServices = new PlatformServices(_main);
                    Device.Info = new PhoneInfo();
                    Device.SetIdiom(TargetIdiom.Phone);
                    DependencyService.Register<ISystemResourcesProvider, SystemResources>();
                }
                MessagingCenter.Unsubscribe<Page, AlertArguments>(Subscriber, Page.AlertSignalName);
                MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(Subscriber, Page.ActionSheetSignalName);
                MessagingCenter.Subscribe<Page, AlertArguments>(Subscriber, Page.AlertSignalName, (page, a) =>
                    a.SetResult(Answer("alert", a.Title, a.Message, a.Cancel, a.Accept, a.Cancel) == a.Accept && a.Accept != null));
                MessagingCenter.Subscribe<Page, ActionSheetArguments>(Subscriber, Page.ActionSheetSignalName, (page, a) =>
                    a.SetResult(Answer("action sheet", a.Title, null, a.Cancel, new[] { a.Destruction }.Concat(a.Buttons).Append(a.Cancel).ToArray())));
            }
        }

        /// <summary>As LoadApplication: shows the application's main page (and each later one) and starts it.</summary>
        public static void LoadApplication(Application app)
        {
            Application.Current = app;
            app.NavigationProxy.Inner = new ModalNavigation(app);
            app.PageAppearing += OnPageAppearing;
            app.PageDisappearing += (sender, page) => { lock (Visible) Visible.Remove(page); Show("page disappeared: " + Name(page)); };
            app.PropertyChanging += (sender, e) => { if (e.PropertyName == nameof(Application.MainPage)) app.MainPage?.SendDisappearing(); };
            app.PropertyChanged += (sender, e) => { if (e.PropertyName == nameof(Application.MainPage)) Appear(app.MainPage); };
            Appear(app.MainPage);
            app.SendStart();
        }

        /// <summary>Runs the main thread's work and timers on the calling thread until the token is cancelled.</summary>
        public static void Run(CancellationToken token) => _main.Run(token);

        /// <summary>The button that the next alert or action sheet is answered with.</summary>
        public static void EnqueueAlertAnswer(string button) => Answers.Enqueue(button);

        /// <summary>A tap on the row of the item, as the ListView renderer reports it.</summary>
        public static void TapItem(ListView list, object item) =>
            list.NotifyRowTapped(list.ItemsSource.Cast<object>().ToList().IndexOf(item), null);

        internal static void Show(string line)
        {
            Console.WriteLine("[forms] " + line);
            Shown?.Invoke(line);
        }

        static string Answer(string kind, string title, string message, string cancel, params string[] buttons)
        {
            var answer = Answers.TryDequeue(out var queued) ? queued : cancel;
            Show($"{kind}: {title} | {message} | {string.Join(", ", buttons.Where(b => b != null))} -> {answer}");
            return answer;
        }

        static string Name(Page page) => page.GetType().Name + (string.IsNullOrEmpty(page.Title) ? "" : $" \"{page.Title}\"");

        static void Appear(Page page)
        {
            if (page == null) return;
            page.IsPlatformEnabled = true;
            page.SendAppearing();
        }

        static void OnPageAppearing(object sender, Page page)
        {
            lock (Visible) Visible.Add(page);
            page.IsPlatformEnabled = true;
            if (page is NavigationPage nav)
            {
                nav.Pushed -= OnNavigated; nav.Pushed += OnNavigated;
                nav.Popped -= OnNavigated; nav.Popped += OnNavigated;
                nav.PoppedToRoot -= OnNavigated; nav.PoppedToRoot += OnNavigated;
            }
            if (page is MultiPage<Page> tabs)
            {
                tabs.CurrentPageChanged -= OnTabChanged; tabs.CurrentPageChanged += OnTabChanged;
            }
            Show("page appeared: " + Name(page));
        }

        // The navigation renderer hides the page that was on top and shows the new top. A popped page has already left the
        // application, which then reports no Disappearing for it, so it is reported here.
        static void OnNavigated(object sender, NavigationEventArgs e)
        {
            var nav = (NavigationPage)sender;
            lock (Visible) if (!Visible.Contains(nav)) return;
            var popped = (e as PoppedToRootEventArgs)?.PoppedPages ?? new[] { e.Page };
            foreach (var page in nav.Pages.Concat(popped).Where(p => p != nav.CurrentPage).ToList())
                page.SendDisappearing();
            List<Page> gone;
            lock (Visible) Visible.ExceptWith(gone = Visible.Where(p => !InApplication(p)).ToList());
            foreach (var page in gone)
                Show("page disappeared: " + Name(page));
            Appear(nav.CurrentPage);
        }

        static bool InApplication(Element element) => element is Application || element.Parent != null && InApplication(element.Parent);

        // The tabbed renderer hides the tab that was shown and shows the selected one.
        static void OnTabChanged(object sender, EventArgs e)
        {
            var tabs = (MultiPage<Page>)sender;
            lock (Visible) if (!Visible.Contains(tabs)) return;
            foreach (var page in tabs.Children.Where(p => p != tabs.CurrentPage).ToList())
                page.SendDisappearing();
            Appear(tabs.CurrentPage);
        }

        // The platform's modal stack: the page on top disappears under a pushed modal page and appears again when it is popped.
        class ModalNavigation : INavigation
        {
            readonly Application _app;
            readonly List<Page> _modals = new List<Page>();

            public ModalNavigation(Application app) { _app = app; }

            Page Top => _modals.LastOrDefault() ?? _app.MainPage;

            public IReadOnlyList<Page> ModalStack => _modals.ToList();
            public IReadOnlyList<Page> NavigationStack => new Page[0];

            public Task PushModalAsync(Page modal) => PushModalAsync(modal, true);
            public Task PushModalAsync(Page modal, bool animated)
            {
                Top?.SendDisappearing();
                _modals.Add(modal);
                Appear(modal);
                return Task.CompletedTask;
            }

            public Task<Page> PopModalAsync() => PopModalAsync(true);
            public Task<Page> PopModalAsync(bool animated)
            {
                var modal = Top;
                _modals.Remove(modal);
                modal.SendDisappearing();
                Appear(Top);
                return Task.FromResult(modal);
            }

            public Task PushAsync(Page page) => throw Global();
            public Task PushAsync(Page page, bool animated) => throw Global();
            public Task<Page> PopAsync() => throw Global();
            public Task<Page> PopAsync(bool animated) => throw Global();
            public Task PopToRootAsync() => throw Global();
            public Task PopToRootAsync(bool animated) => throw Global();
            public void InsertPageBefore(Page page, Page before) => throw Global();
            public void RemovePage(Page page) => throw Global();

            static Exception Global() => new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");
        }
    }
}
