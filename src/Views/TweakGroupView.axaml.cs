/*
 * Shows the tweaks of one group as cards, filtered by a row of tag tabs and a search box. The
 * constructor finds the named XAML controls, binds the cards host to `_visible`, builds the tabs
 * and wires the search box. `ApplyFilter` rebuilds `_visible` from the view model's tweak list,
 * then refreshes the all-tab count and the active-tab marking. Group apply and reset go through
 * `RunGroupAsync`, which always filters again afterwards. The tab count is also refreshed when the
 * view model reports a new `AppliedCount`.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Dalvidex.ViewModels;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Dalvidex.Views {
    public partial class TweakGroupView : UserControl {
        private readonly AppViewModel _vm;
        private readonly string _group;
        /// <summary>
        /// Cards host items source; `ApplyFilter` clears and refills this same instance rather than
        /// replacing it, so the binding set in the constructor stays valid.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<TweakViewModel> _visible = new System.Collections.ObjectModel.ObservableCollection<TweakViewModel>();
        /// <summary>
        /// Tab buttons in display order; index 0 is always the all tab, because the tag list starts
        /// with `AllTag`.
        /// </summary>
        private System.Collections.Generic.List<Button> _tabs = new System.Collections.Generic.List<Button>();
        /// <summary>
        /// Raw tag of the all tab and the starting selection; it is never shown as text, since the
        /// button content is localized.
        /// </summary>
        private const string AllTag = "Alle";
        private string _tag = AllTag;
        private string _search = "";
        private ItemsControl? _cards;
        private StackPanel? _tabHost;
        private TextBox? _searchBox;

        /// <summary>
        /// With a null view model only the XAML is loaded; the constructor and every method return
        /// early on a null `_vm`.
        /// </summary>
        public TweakGroupView() : this(null, Dalvidex.Core.TweakGroups.Allgemein) { }

        public TweakGroupView(AppViewModel vm, string group) {
            _vm = vm;
            _group = group;
            DataContext = vm;
            InitializeComponent();
            if (_vm == null) return;
            // Titel + Kicker aus PageText.
            var (lead, kicker) = PageText.ForGroup(_group);
            var title = this.FindControl<TextBlock>("TitleText");
            if (title != null) title.Text = lead;
            var subtitle = this.FindControl<TextBlock>("SubtitleText");
            if (subtitle != null) {
                subtitle.Text = kicker;
                subtitle.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
                subtitle.IsVisible = !string.IsNullOrWhiteSpace(kicker);
            }
            _cards = this.FindControl<ItemsControl>("CardsHost");
            if (_cards != null) _cards.ItemsSource = _visible;
            _tabHost = this.FindControl<StackPanel>("TabHost");
            BuildTabs();
            _searchBox = this.FindControl<TextBox>("SearchBox");
            // Every text change filters at once; null text becomes an empty string, and
            // whitespace-only input shows the whole group.
            if (_searchBox != null) _searchBox.TextChanged += (_, _) => { _search = _searchBox.Text ?? ""; ApplyFilter(); };
            _vm.PropertyChanged += OnVmPropertyChanged;
            ApplyFilter();
        }

        private void InitializeComponent() {
            AvaloniaXamlLoader.Load(this);
        }

        private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
            if (e.PropertyName == nameof(AppViewModel.AppliedCount)) UpdateTabCounts();
        }

        private void BuildTabs() {
            if (_tabHost == null || _vm == null) return;
            _tabHost.Children.Clear();
            _tabs.Clear();
            // Ein Reiter pro Tag der Seite. Gibt es nur einen Tag, bleibt
            // allein der "Alle"-Reiter stehen.
            var all = new System.Collections.Generic.List<string> { AllTag };
            foreach (var t in _vm.Tweaks) {
                if (t.Group != _group) continue;
                if (!all.Contains(t.Tag)) all.Add(t.Tag);
            }
            // Separate tabs appear only for two or more distinct tags. For example, tags {A} give
            // [Alle, A] with a count of 2, so only the all tab remains; tags {A, B} give 3, so
            // three tabs.
            var tags = all.Count > 2 ? all : all.GetRange(0, 1);
            foreach (var tag in tags) {
                var btn = new Button { Content = tag == AllTag ? Dalvidex.Core.Loc.T("all") : Dalvidex.Core.Loc.Tag(tag) };
                btn.Tag = tag; // den ROHEN Tag merken - gefiltert wird nach diesem, nicht nach dem (evtl. total anderen) Anzeigetext
                btn.Classes.Add("tab");
                if (tag == _tag) btn.Classes.Add("active");
                // Each handler captures its own `tag` and `btn` from the loop; a click clears the
                // mark on every tab before marking this one.
                btn.Click += (_, _) => {
                    _tag = tag;
                    foreach (var other in _tabs) other.Classes.Remove("active");
                    btn.Classes.Add("active");
                    ApplyFilter();
                };
                _tabs.Add(btn);
                _tabHost.Children.Add(btn);
            }
            UpdateTabCounts();
        }

        /// <summary>Zeigt nur den zur aktuellen Auswahl gehoerigen Reiter als aktiv an.</summary>
        private void SyncActiveTab() {
            foreach (var b in _tabs) {
                // A tab counts as active when its content text or its stored raw tag equals the
                // current selection.
                var isMatch = (b.Content as string) == (_tag == AllTag ? Dalvidex.Core.Loc.F("allCount", 0, 0) : Dalvidex.Core.Loc.Tag(_tag))
                                || (b.Tag as string) == _tag;
                if (isMatch && !b.Classes.Contains("active")) b.Classes.Add("active");
                if (!isMatch) b.Classes.Remove("active");
            }
        }

        private void UpdateTabCounts() {
            if (_vm == null) return;
            // Action tweaks are left out of both counts. For example, 5 non-action tweaks with 2
            // on give `allCount(2, 5)`. Only the first tab's text is replaced, and only while its
            // content is a string.
            var totalDetail = _vm.Tweaks.Count(t => t.Group == _group && !t.IsAction);
            var onDetail = _vm.Tweaks.Count(t => t.Group == _group && !t.IsAction && t.IsOn);
            if (_tabs.Count > 0 && _tabs[0].Content is string) _tabs[0].Content = Dalvidex.Core.Loc.F("allCount", onDetail, totalDetail);
        }

        private void ApplyFilter() {
            if (_vm == null) return;
            var items = _vm.Tweaks.Where(t => t.Group == _group);
            if (_tag != AllTag) items = items.Where(t => t.Tag == _tag);
            // Search is case-insensitive and matches either the title or the description, after
            // the tag filter has been applied.
            if (!string.IsNullOrWhiteSpace(_search)) items = items.Where(t => t.Title.Contains(_search, StringComparison.OrdinalIgnoreCase) || t.Description.Contains(_search, StringComparison.OrdinalIgnoreCase));
            _visible.Clear();
            foreach (var item in items) _visible.Add(item);
            UpdateTabCounts();
            SyncActiveTab();
        }

        private void ApplyGroup_Click(object? sender, RoutedEventArgs e) {
            if (_vm == null) return;
            // Risky means non-action, currently off and flagged as dangerous in this group. When
            // any exist, their titles are listed in a confirmation, and the full apply runs only
            // from the confirm callback.
            var risky = _vm.Tweaks.Where(t => t.Group == _group && !t.IsAction && !t.IsOn && t.IsDanger).ToList();
            if (risky.Count > 0) {
                var names = string.Join(", ", risky.Select(t => t.Title));
                _vm.AskConfirm(Dalvidex.Core.Loc.T("confirmRisk"), Dalvidex.Core.Loc.F("confirmRiskN", risky.Count, names), () => { _ = ApplyAllIncludingRiskyAsync(); }, true);
                return;
            }
            // Started without awaiting; `RunGroupAsync` catches failures from the group apply
            // itself.
            _ = ApplySafeAsync();
        }

        private async Task ApplyAllIncludingRiskyAsync() { await RunGroupAsync(true, safeOnly: false); }
        private async Task ApplySafeAsync() { await RunGroupAsync(true, safeOnly: true); }

        /// <summary>
        /// This handler is `async void`, so anything that escapes `RunGroupAsync`, such as an error
        /// from the refilter, is caught here instead of reaching the UI thread.
        /// </summary>
        private async void ResetGroup_Click(object? sender, RoutedEventArgs e) {
            try {
                await RunGroupAsync(false);
            } catch (Exception ex) { Dalvidex.Core.Log.Write("TweakGroupView: " + ex.Message); _vm?.ShowToast(Dalvidex.Core.Loc.T("actionFail"), "error"); }
        }

        /// <summary>
        /// `on` selects apply or reset. The `finally` block refilters even after a failure, so
        /// cards and counts show the states the view model now holds.
        /// </summary>
        private async Task RunGroupAsync(bool on, bool safeOnly = false) {
            if (_vm == null) return;
            try {
                await _vm.ApplyGroupAsync(_group, on, safeOnly);
            } catch (Exception ex) { Dalvidex.Core.Log.Write("TweakGroupView: " + ex.Message); _vm.ShowToast(Dalvidex.Core.Loc.T("actionFail"), "error"); }
            finally { ApplyFilter(); }
        }

        private void RunAction_Click(object? sender, RoutedEventArgs e) {
            // The card's view model comes from the clicked control's `DataContext`, and setting
            // `IsOn` is the only step taken here. A sender without a `TweakViewModel` is ignored.
            var b = (sender as Control)?.DataContext as TweakViewModel;
            if (b != null) b.IsOn = true;
        }

        private async void OpenPicker_Click(object? sender, RoutedEventArgs e) {
            try {
                var win = new Dalvidex.Views.GusPickerWindow();
                var owner = TopLevel.GetTopLevel(this) as Window;
                // The picker opens as a modal dialog when the view sits inside a `Window`;
                // otherwise it is shown non-modal and not awaited.
                if (owner != null) await win.ShowDialog(owner);
                else win.Show();
            } catch (Exception ex) {
                Dalvidex.Core.Log.Write("OpenPicker: " + ex.Message);
                _vm?.ShowToast(Dalvidex.Core.Loc.T("actionFail"), "error");
            }
        }
    }
}
