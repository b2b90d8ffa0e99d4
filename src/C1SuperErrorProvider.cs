/*
 * Shows an error icon next to each WinForms control that has error text, with the text in an
 * optional tooltip. Each control gets an ErrorInfo record, kept in a list sorted by hash code.
 * Once the control is created, visible and parented, that record adds a BlinkUI icon control to
 * the control's parent. Errors come from SetError or from a data source: ChangeDataConnection gets
 * a BindingManagerBase from the container's BindingContext, hooks its events, and merges
 * IDataErrorInfo messages per bound control. One shared Timer drives blinking, and each tick asks
 * every icon to decide its visibility from the blink style, tick counters and antiphase flags.
 * Data connection changes made between BeginInit and EndInit wait until initialization finishes.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Windows.Forms;

namespace C1.Win.SuperTooltip
{
    /// <summary>
    /// Represents a component that provides user interface for indicating that a control on
    /// a form has an error associated with it.
    /// </summary>
    [Designer("C1.Win.SuperTooltip.Design.C1SuperErrorProviderDesigner")]
    [ToolboxItem(true)]
    [ToolboxItemFilter("System.Windows.Forms")]
    [ToolboxBitmap(typeof(C1SuperErrorProvider), "C1SuperErrorProvider.png")]
    [Localization.C1Description("EP.C1SuperErrorProvider", "Represents a component that provides user interface for indicating that a control on form has an error associated with it.")]
    [ComplexBindingProperties("DataSource", "DataMember")]
    [ProvideProperty("Error", typeof(Control))]
    [ProvideProperty("IconAlignment", typeof(Control))]
    [ProvideProperty("IconPadding", typeof(Control))]
    public class C1SuperErrorProvider : Component, IExtenderProvider, ISupportInitialize, C1.Win.Themes.Shared.IC1ThemeControl, ISuperErrorProvider
    {
        /// <summary>
        /// Number of blinks per new error. CreateBlinkUI doubles it into a tick count, because each
        /// blink takes one hidden tick and one shown tick.
        /// </summary>
        private const int BlinkCountDefault = 5;
        /// <summary>
        /// Default timer interval in milliseconds. One full hidden-plus-shown blink therefore takes
        /// 500 ms.
        /// </summary>
        private const int BlinkRateDefault = 250;

        /// <summary>
        /// The default icon is held per thread. StockIcon creates it lazily from the embedded
        /// Error.ico resource.
        /// </summary>
        [ThreadStatic]
        private static Icon _stockIcon;

        /// <summary>
        /// Optional tooltip that shows each icon's error text. Its Popup event marks the matching
        /// record so count-limited blinking can end early.
        /// </summary>
        private C1SuperTooltip _toolTip;
        /// <summary>
        /// Its BindingContext supplies the binding manager, and its BindingContextChanged event
        /// forces a reconnect.
        /// </summary>
        private ContainerControl _parentControl;
        /// <summary>
        /// ErrorInfo records sorted by the control's hash code so FindControl can binary-search
        /// them. Records whose hashes collide sit next to each other.
        /// </summary>
        private ArrayList _errorInfoList;
        private object _dataSource;
        private string _dataMember = string.Empty;
        /// <summary>
        /// The manager whose events are currently wired. It is null when there is no container,
        /// data source or binding context.
        /// </summary>
        private BindingManagerBase _errorBindingManager;
        /// <summary>
        /// Created on first use by StartBlinking and shared by every icon. Disposed in Dispose.
        /// </summary>
        private Timer _blinkTimer;
        private int _blinkCount;
        private int _blinkRate;
        private ErrorBlinkStyle _blinkStyle;
        /// <summary>
        /// The icon only feeds _image, a 16×16 bitmap that this component owns and disposes when it
        /// is replaced. _customImage is the caller's Image and is never disposed here.
        /// </summary>
        private Icon _icon;
        private Image _image;
        private Image _customImage;
        /// <summary>
        /// Used only while the mouse is over an icon. GetCurrentImage falls back to the custom
        /// image, then to the default bitmap.
        /// </summary>
        private Image _imageHot;
        private object _tag;
        /// <summary>
        /// Set by BeginInit. While it is true, ChangeDataConnection only stores values and sets
        /// _dataSourceDirty, and the actual wiring waits for OnDataSourceInitialized.
        /// </summary>
        private bool _initializing;
        private bool _dataSourceDirty;
        /// <summary>
        /// Reentrancy guard. A ChangeDataConnection call made while another one is running is
        /// ignored.
        /// </summary>
        private bool _inSetDataConnection;
        /// <summary>
        /// Blink phase, flipped on every timer tick. Under AlwaysBlink each icon XORs it with its
        /// own BlinkOn to decide whether it is shown.
        /// </summary>
        private bool _blinkingOn;
        private bool _antiphased = true;
        /// <summary>
        /// Alternates each time an icon is created, so neighbouring icons receive opposite BlinkOn
        /// values.
        /// </summary>
        private bool _antiphaseFlipFlop;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public C1SuperErrorProvider()
        {
            // Runtime license check against the calling assembly. If it fails, provider validation
            // is run for this instance.
            if (!global::C1.Util.Licensing.C1LicenseProvider.CheckRuntimeKey(System.Reflection.Assembly.GetCallingAssembly(), true, typeof(Localization.C1Description)))
            {
                C1.Util.Licensing.ProviderInfo.Validate(typeof(C1SuperErrorProvider), this);
            }
            _errorInfoList = new ArrayList();
            _blinkCount = BlinkCountDefault;
            _blinkRate = BlinkRateDefault;
            _blinkStyle = ErrorBlinkStyle.BlinkIfDifferentError;
            _icon = StockIcon;
            // After construction _image is never null, so GetCurrentImage always has a final
            // fallback even though the Image property starts out null.
            _image = _icon.ToBitmap();
        }

        public C1SuperErrorProvider(IContainer container)
            : this()
        {
            // Registers with the designer container, so the component is disposed along with it.
            container.Add(this);
        }

        public C1SuperErrorProvider(ContainerControl parentControl)
            : this()
        {
            _parentControl = parentControl;
            // The field is set directly rather than through the ContainerControl property, so no
            // data connection is made here. Binding starts when DataSource is set or the binding
            // context changes.
            parentControl.BindingContextChanged += new EventHandler(OnParentControl_BindingContextChanged);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer goes first so no tick runs against records that are being cleared.
                // Clear then removes icons and control handlers, and UnwireDataSource detaches the
                // data events.
                if (_blinkTimer != null)
                {
                    _blinkTimer.Dispose();
                    _blinkTimer = null;
                }
                Clear();
                UnwireDataSource(_errorBindingManager);

                _image.Dispose();   // we always initialize default image
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Applies provided theme to the control.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public void ThemeChanged(object newTheme)
        {
            // A null theme leaves both images unchanged.
            if (newTheme == null)
                return;
            C1.Win.Themes.Shared.ThemeImages ti = new C1.Win.Themes.Shared.ThemeImages(newTheme);

            System.Drawing.Image img = ti.GetImage("C1SuperTooltip\\C1SuperErrorProvider\\Image", null);
            System.Drawing.Image imgHot = ti.GetImage("C1SuperTooltip\\C1SuperErrorProvider\\ImageHot", null);

            // Assigning through the properties relays the icons when the custom image actually
            // changes. The hot image is simply stored and is picked up on the next hover.
            this.Image = img;
            this.ImageHot = imgHot;
        }

        #region ** ISupportInitialize

        void ISupportInitialize.BeginInit()
        {
            // Stays true until OnDataSourceInitialized, including while waiting for the data
            // source's own Initialized event.
            _initializing = true;
        }

        void ISupportInitialize.EndInit()
        {
            // If the data source itself is still initializing, the deferred connection waits for
            // its Initialized event. Otherwise initialization finishes now.
            ISupportInitializeNotification initNotification = _dataSource as ISupportInitializeNotification;
            if (initNotification != null && !initNotification.IsInitialized)
            {
                initNotification.Initialized += new EventHandler(OnDataSourceInitialized);
                return;
            }
            OnDataSourceInitialized();
        }

        #endregion

        #region ** IExtenderProvider implementation

        bool IExtenderProvider.CanExtend(object target)
        {
            // Forms and tool strips get none of the extender properties: Error, IconAlignment or
            // IconPadding.
            return target is Control && !(target is Form) && !(target is ToolStrip);
        }

        [Localizable(true)]
        [System.ComponentModel.DefaultValue("")]
        [Editor("C1.Win.SuperTooltip.Design.SuperTooltipEditor", typeof(System.Drawing.Design.UITypeEditor))]
        public string GetError(Control control)
        {
            // FindControl never creates records, so reading a property adds no entry. An unknown
            // or null control reports the default value.
            ErrorInfo info = FindControl(control);
            return info == null ? string.Empty : info.Error;
        }

        public void SetError(Control control, string value)
        {
            // EnsureControl throws on a null control and inserts a record on first use. Setting
            // empty text keeps the record but removes its icon.
            ErrorInfo info = EnsureControl(control);
            info.Error = value;
        }

        [Localizable(true)]
        [DefaultValue(ErrorIconAlignment.MiddleRight)]
        public ErrorIconAlignment GetIconAlignment(Control control)
        {
            ErrorInfo info = FindControl(control);
            return info == null ? ErrorIconAlignment.MiddleRight : info.IconAlignment;
        }

        public void SetIconAlignment(Control control, ErrorIconAlignment value)
        {
            ErrorInfo info = EnsureControl(control);
            info.IconAlignment = value;
        }

        [Localizable(true)]
        [DefaultValue(0)]
        public int GetIconPadding(Control control)
        {
            ErrorInfo info = FindControl(control);
            return info == null ? 0 : info.IconPadding;
        }

        public void SetIconPadding(Control control, int padding)
        {
            ErrorInfo info = EnsureControl(control);
            info.IconPadding = padding;
        }

        public override ISite Site
        {
            set
            {
                // At design time the designer host's root component becomes the ContainerControl
                // when it is a ContainerControl. That assignment also reconnects the data source.
                base.Site = value;
                if (value != null)
                {
                    IDesignerHost host = value.GetService(typeof(IDesignerHost)) as IDesignerHost;
                    if (host != null)
                    {
                        IComponent rootComponent = host.RootComponent;
                        if (rootComponent is ContainerControl)
                        {
                            // Goes through the property so the event subscription and the forced
                            // reconnect both happen.
                            ContainerControl = (ContainerControl)rootComponent;
                        }
                    }
                }
            }
        }

        #endregion

        #region ** public properties

        [Localization.C1Category("Data")]
        [Localization.C1Description("EP.ContainerControl", "The parent control, usually the form, that contains the data-bound controls.")]
        [DefaultValue(null)]
        public ContainerControl ContainerControl
        {
            get { return _parentControl; }
            set
            {
                // Assigning the same container does nothing, so no reconnect takes place.
                if (_parentControl != value)
                {
                    if (_parentControl != null)
                    {
                        // Unsubscribes from the old container so that its binding context changes
                        // no longer reconnect this provider.
                        _parentControl.BindingContextChanged -= new EventHandler(OnParentControl_BindingContextChanged);
                    }

                    _parentControl = value;

                    if (_parentControl != null)
                    {
                        _parentControl.BindingContextChanged += new EventHandler(OnParentControl_BindingContextChanged);
                    }

                    // Forced, because the same DataSource and DataMember must be resolved again
                    // against the new container's BindingContext.
                    ChangeDataConnection(DataSource, DataMember, true);
                }
            }
        }

        [Localization.C1Category("Appearance")]
        [Localization.C1Description("EP.ToolTip", "The associated C1SuperTooltip component displaying the error description text.")]
        [TypeConverter(typeof(ToolTipTypeConverter))]
        [DefaultValue(null)]
        public C1SuperTooltip ToolTip
        {
            get { return _toolTip; }
            set
            {
                // Remove event delegates from the old ToolTip and add new handlers
                C1SuperTooltip oldToolTip = _toolTip;
                // Reassigning the same tooltip does nothing.
                if (oldToolTip != value)
                {
                    if (oldToolTip != null)
                    {
                        oldToolTip.Popup -= new PopupEventHandler(OnToolTip_Popup);
                    }
                    _toolTip = value;
                    if (value != null)
                    {
                        _toolTip.Popup += new PopupEventHandler(OnToolTip_Popup);
                    }

                    //Initialize the new ToolTip with eventual already-Set errors
                    foreach (ErrorInfo ei in _errorInfoList)
                    {
                        // Only records with text and a live icon have tooltip entries. Their text
                        // moves from the old tooltip to the new one so existing icons keep showing
                        // their error.
                        if (ei.Error.Length > 0 && ei.BlinkUI != null)
                        {
                            if (oldToolTip != null)
                            {
                                oldToolTip.SetToolTip(ei.BlinkUI, null);
                            }
                            if (value != null)
                            {
                                value.SetToolTip(ei.BlinkUI, ei.Error);
                            }
                        }
                    }
                }
            }
        }

        [Localization.C1Category("Data")]
        [Localization.C1Description("EP.DataSource", "Specifies the source of data to bind errors against.")]
        [DefaultValue(null)]
        [AttributeProvider(typeof(global::System.ComponentModel.IListSource))] 
        public object DataSource
        {
            get { return _dataSource; }
            set
            {
                // The current DataMember is checked against the new source. If the BindingContext
                // rejects it with ArgumentException, the member is reset to empty before binding.
                // The manager is not kept here, so ChangeDataConnection still unwires the old one.
                if (_parentControl != null && value != null && !string.IsNullOrEmpty(_dataMember))
                {
                    try
                    {
                        _ = _parentControl.BindingContext[value, _dataMember];
                    }
                    catch (ArgumentException)
                    {
                        _dataMember = "";
                    }
                }
                this.ChangeDataConnection(value, DataMember, false);
            }
        }

        [Localization.C1Category("Data")]
        [Localization.C1Description("EP.DataMember", "Specifies the sub-list of data from the DataSource to bind errors against.")]
        [DefaultValue("")]
        [Editor("System.Windows.Forms.Design.DataMemberListEditor, System.Design", typeof(System.Drawing.Design.UITypeEditor))]
        public string DataMember
        {
            get { return _dataMember; }
            set
            {
                // Null becomes empty, so ChangeDataConnection's string comparison treats null and
                // "" alike.
                if (value == null)
                {
                    value = string.Empty;
                }

                ChangeDataConnection(DataSource, value, false);
            }
        }

        [Localization.C1Category("Appearance")]
        [Localization.C1Description("EP.Icon", "The icon used to indicate an error (if Image is not specified).")]
        [Localizable(true)]
        public Icon Icon
        {
            get { return _icon; }
            set
            {
                // A null icon is rejected, because the default bitmap is always rebuilt from it.
                if (value == null)
                    throw new ArgumentNullException("value");

                if (_icon != value)
                {
                    // The old bitmap is always owned by this component, so it is disposed before
                    // it is replaced.
                    _image.Dispose();

                    _icon = value;
                    // The icon is drawn from a 16×16 copy, whatever sizes the icon file contains.
                    // Mono takes the nearest size without scaling it, so the bitmap is scaled too.
                    Icon smallIcon = new Icon(value, 16, 16);
                    Bitmap bitmap = smallIcon.ToBitmap();
                    _image = new Bitmap(bitmap, 16, 16);
                    bitmap.Dispose();
                    smallIcon.Dispose();

                    // The default bitmap is shown only when no custom Image is set, so icons are
                    // redrawn only in that case.
                    if (_customImage == null)
                        ShowBlink(false);
                }
            }
        }

        protected bool ShouldSerializeIcon()
        {
            // This is a reference comparison: only the shared stock icon object counts as the
            // default.
            return Icon != StockIcon;
        }

        protected void ResetIcon()
        {
            // Goes through the setter so the 16×16 default bitmap is rebuilt.
            Icon = StockIcon;
        }        

        [Localization.C1Category("Appearance")]
        [Localization.C1Description("EP.Image", "The small image (usually 16x16) used to indicate an error instead of the Icon.")]
        [DefaultValue(null)]
        [Localizable(true)]
        public Image Image
        {
            get { return _customImage; }
            set
            {
                // ShowBlink(false) relays every icon, because GetUIRect takes the icon size from
                // the current image.
                if (_customImage != value)
                {
                    _customImage = value;
                    ShowBlink(false);
                }
            }
        }

        [Localization.C1Category("Appearance")]
        [Localization.C1Description("EP.ImageHot", "The image that appears next to a control when the mouse hovers over the error icon.")]
        [DefaultValue(null)]
        [Localizable(true)]
        public Image ImageHot
        {
            get { return _imageHot; }
            set
            {
                // No redraw happens here. A hovered icon picks up the new image on its next mouse
                // enter.
                _imageHot = value;
            }
        }

        [Localization.C1Category("Behavior")]
        [Localization.C1Description("EP.Antiphased", "Indicates whether the error icon should blink in different phase for various controls.")]
        [DefaultValue(true)]
        public bool Antiphased
        {
            get { return _antiphased; }
            set
            {
                // Read by BlinkUI.BlinkOn on each update, so the change applies from the next
                // timer tick or redraw.
                _antiphased = value;
            }
        }

        [Localization.C1Category("Behavior")]
        [Localization.C1Description("EP.BlinkCount", "The number of icon blinks when a new error text is set for the control.")]
        [DefaultValue(BlinkCountDefault)]
        public int BlinkCount
        {
            get { return _blinkCount; }
            set
            {
                // Zero and negative counts are rejected. Use BlinkStyle.NeverBlink to turn
                // blinking off.
                if (value <= 0)
                {
                    throw new ArgumentOutOfRangeException("BlinkCount", value, Localization.DesignStrings.Errors.BadBlinkCount);
                }
                _blinkCount = value;
            }
        }

        [Localization.C1Category("Behavior")]
        [Localization.C1Description("EP.BlinkRate", "The rate in milliseconds at which the error icon blinks.")]
        [DefaultValue(BlinkRateDefault)]
        [RefreshProperties(RefreshProperties.Repaint)]
        public int BlinkRate
        {
            get { return _blinkRate; }
            set
            {
                // Negative rates are rejected; zero is allowed and turns blinking off.
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("BlinkRate", value, Localization.DesignStrings.Errors.BadBlinkRate);
                }
                if (_blinkRate != value)
                {
                    _blinkRate = value;
                    // A rate of 0 stores NeverBlink through the BlinkStyle setter, which also
                    // stops an AlwaysBlink timer. The earlier style is overwritten, so raising the
                    // rate later leaves NeverBlink until BlinkStyle is set again.
                    if (_blinkRate == 0)
                    {
                        BlinkStyle = ErrorBlinkStyle.NeverBlink;
                    }
                    else if (_blinkTimer != null && _blinkTimer.Enabled)
                    {
                        // A running timer takes the new interval at once. A stopped timer gets it
                        // the next time StartBlinking enables it.
                        _blinkTimer.Interval = value;
                    }
                }
            }
        }

        [Localization.C1Category("Behavior")]
        [Localization.C1Description("EP.BlinkStyle", "Controls whether the error icon blinks when an error is set.")]
        [DefaultValue(ErrorBlinkStyle.BlinkIfDifferentError)]
        public ErrorBlinkStyle BlinkStyle
        {
            get
            {
                // A rate of 0 always reads as NeverBlink, whatever style is stored.
                return (_blinkRate == 0) ? ErrorBlinkStyle.NeverBlink : _blinkStyle;
            }
            set
            {
                // With a BlinkRate of 0 no style can blink, so it is stored as NeverBlink.
                if (_blinkRate == 0)
                {
                    value = ErrorBlinkStyle.NeverBlink;
                }
                // Switching to AlwaysBlink starts the timer, and switching away from it stops the
                // timer. StopBlinking also redraws the icons. Other switches leave a running timer
                // alone.
                ErrorBlinkStyle oldStyle = _blinkStyle;
                if (oldStyle != value)
                {
                    _blinkStyle = value;
                    if (value == ErrorBlinkStyle.AlwaysBlink)
                    {
                        // initialize to non-blink state to signal the next blink
                        _blinkingOn = true;
                        StartBlinking();
                    }
                    else if (oldStyle == ErrorBlinkStyle.AlwaysBlink)
                    {
                        StopBlinking();
                    }
                }
            }
        }

        [Localization.C1Category("Data")]
        [Localization.C1Description("EP.Tag", "Used-defined data associated with the component.")]
        [Bindable(true)]
        [DefaultValue(null)]
        [TypeConverter(typeof(StringConverter))]
        [Localizable(false)]
        public object Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }

        #endregion

        /// <summary>
        ///     Occurs when the error icon is clicked by the mouse.
        /// </summary>
        [Localization.C1Category("Action")]
        [Localization.C1Description("EP.IconClick", "Occurs when the error icon is clicked by the mouse.")]
        public event IconClickEventHandler IconClick;
        protected virtual void OnIconClick(IconClickEventArgs e)
        {
            // Raised by BlinkUI.OnMouseClick with the clicked control, its error text and the
            // screen position.
            if (IconClick != null)
                IconClick(this, e);
        }

        /// <summary>
        ///     Occurs when the error icon is clicked two or more times.
        /// </summary>
        [Localization.C1Category("Action")]
        [Localization.C1Description("EP.IconDoubleClick", "Occurs when the error icon is clicked two or more times.")]
        public event IconClickEventHandler IconDoubleClick;
        protected virtual void OnIconDoubleClick(IconClickEventArgs e)
        {
            // Raised by BlinkUI.OnMouseDoubleClick with the same kind of arguments as IconClick.
            if (IconDoubleClick != null)
                IconDoubleClick(this, e);
        }

        /// <summary>opens About dialog box.</summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void ShowAboutBox()
        {
            // open about form.
            C1.Util.Licensing.ProviderInfo.ShowAboutBox(this);
        }

        #region ** public methods

        /// <summary>
        /// Sets both values with a single reconnect, where setting DataSource and DataMember one by
        /// one would reconnect twice.
        /// </summary>
        public void BindToDataAndErrors(object newDataSource, string newDataMember)
        {
            ChangeDataConnection(newDataSource, newDataMember, false);
        }

        public void UpdateBinding()
        {
            // Without a wired manager there is nothing to reread, and existing errors stay as they
            // are.
            if (_errorBindingManager != null)
            {
                OnErrorBinding_Changed(_errorBindingManager, EventArgs.Empty);
            }
        }

        public void Clear()
        {
            // The timer stops while the icons still exist, so StopBlinking's redraw reaches them
            // before the records are cleared.
            StopBlinking();

            foreach (ErrorInfo errorInfo in _errorInfoList)
            {
                // Each record disposes its icon and detaches its control handlers before the list
                // is emptied.
                errorInfo.Clear();
            }
            _errorInfoList.Clear();
        }

        #endregion

        #region ** event handling

        private void OnDataSourceInitialized(object sender, EventArgs e)
        {
            ISupportInitializeNotification initNotification = DataSource as ISupportInitializeNotification;
            if (initNotification != null)
            {
                // A one-shot handler: it detaches itself, then finishes the deferred connection.
                initNotification.Initialized -= new EventHandler(OnDataSourceInitialized);
            }
            this.OnDataSourceInitialized();
        }

        private void OnBindingsChanged(object sender, CollectionChangeEventArgs e)
        {
            // Bindings may have been added, so BindingComplete handlers are reattached;
            // WireBindings prevents duplicates. The errors are then reread for the current item.
            WireBindings(_errorBindingManager, true);
            this.OnErrorBinding_Changed(_errorBindingManager, e);
        }

        private void OnErrorBinding_BindingComplete(object sender, BindingCompleteEventArgs e)
        {
            // The binding's own error text goes to its control. A null text becomes empty, which
            // clears the icon.
            Binding b = e.Binding;
            if (b != null && b.Control != null)
            {
                this.SetError(b.Control, (e.ErrorText == null) ? string.Empty : e.ErrorText);
            }
        }

        private void OnBinding_BindingComplete(object sender, BindingCompleteEventArgs e)
        {
            // Mono updates the controls after CurrentChanged, so only writes to the data source
            // are taken here. Otherwise a control's update would clear the new item's errors.
            if (e.BindingCompleteContext == BindingCompleteContext.DataSourceUpdate)
            {
                OnErrorBinding_BindingComplete(sender, e);
            }
        }

        private void OnErrorBinding_Changed(object sender, EventArgs e)
        {
            // With an empty list there is no current item, and existing errors are left as they
            // are.
            if (_errorBindingManager.Count != 0)
            {
                IDataErrorInfo iei = _errorBindingManager.Current as IDataErrorInfo;
                // If the current item does not implement IDataErrorInfo, errors are left
                // untouched.
                if (iei != null)
                {
                    foreach (ErrorInfo errorInfo in _errorInfoList)
                    {
                        // Zeroing every counter stops ongoing count-limited blinking. Only
                        // controls whose text changes below get a fresh count from CreateBlinkUI.
                        errorInfo.BlinkTicksLeft = 0;
                    }

                    BindingsCollection bindings = _errorBindingManager.Bindings;
                    int bindingsCount = bindings.Count;
                    Hashtable controlList = new Hashtable(bindingsCount);
                    for (int i = 0; i < bindingsCount; i++)
                    {
                        Binding binding = bindings[i];
                        Control boundControl = binding.Control;
                        if (boundControl != null)
                        {
                            // The per-field error text for the current item, read through
                            // IDataErrorInfo's indexer.
                            string newErrorText = iei[binding.BindingMemberInfo.BindingField];
                            if (newErrorText == null)
                            {
                                newErrorText = string.Empty;
                            }
                            string oldErrorText = string.Empty;
                            // Merges the errors of a control bound to several fields. With fields
                            // giving "x" and "y" the result is "x\r\ny". An empty message on
                            // either side leaves the other unchanged.
                            if (controlList.Contains(boundControl))
                            {
                                oldErrorText = (string)controlList[boundControl];
                            }
                            if (oldErrorText.Length == 0)
                            {
                                oldErrorText = newErrorText;
                            }
                            else if (newErrorText.Length > 0)
                            {
                                oldErrorText = oldErrorText + "\r\n" + newErrorText;
                            }
                            controlList[boundControl] = oldErrorText;
                        }
                    }

                    foreach (DictionaryEntry de in controlList)
                    {
                        // Every bound control gets SetError, so a control with no field errors
                        // receives empty text and loses its icon.
                        this.SetError((Control)de.Key, (string)de.Value);
                    }
                }
            }
        }

        /// <summary>
        ///     Responds to changes in the binding data returned by
        ///     the error binding manager.
        /// </summary>
        private void OnDataSourceItemChanged(object sender, ItemChangedEventArgs e)
        {
            BindingsCollection bindings = _errorBindingManager.Bindings;
            int bindingsCount = bindings.Count;
            // An index of -1 with an empty list means the list was reset to nothing. With no
            // current item, every bound control's error is cleared, because OnErrorBinding_Changed
            // would skip an empty list.
            if (e.Index == -1 && _errorBindingManager.Count == 0)
            {
                for (int i = 0; i < bindingsCount; i++)
                {
                    if (bindings[i].Control != null)
                        this.SetError(bindings[i].Control, string.Empty);
                }
                return;
            }
            OnErrorBinding_Changed(sender, e);
        }

        /// <summary>
        ///     Mono's CurrencyManager raises ItemChanged only when the list is reset, so a
        ///     changed item is caught from the list itself.
        /// </summary>
        private void OnDataSourceListChanged(object sender, ListChangedEventArgs e)
        {
            // Only single-item changes are handled here. Position changes arrive through
            // CurrentChanged.
            if (e.ListChangedType == ListChangedType.ItemChanged)
            {
                OnErrorBinding_Changed(sender, e);
            }
        }

        private void OnParentControl_BindingContextChanged(object sender, EventArgs e)
        {
            // A new binding context yields a different manager, so the connection is rebuilt even
            // though the source and member are unchanged.
            ChangeDataConnection(DataSource, DataMember, true);
        }

        private void OnBlinkTimerTick(object sender, EventArgs e)
        {
            // The timer may already have been disposed while a tick was pending.
            if (_blinkTimer != null)
            {
                // if BlinkStyle is not AlwaysBlink, we want
                // to stop the timer, if all ui buttons have blinked _blinkCount
                // times.
                //
                if (this.BlinkStyle != ErrorBlinkStyle.AlwaysBlink)
                {

                    // In count-limited styles the timer stops once no record has ticks left. This
                    // tick's ShowBlink still runs, so each icon settles in its final state.
                    int errorsCount = _errorInfoList.Count;
                    bool blinking = false;
                    for (int i = 0; i < errorsCount; i++)
                    {
                        if (((ErrorInfo)_errorInfoList[i]).BlinkTicksLeft > 0)
                        {
                            blinking = true;
                            break;
                        }
                    }
                    if (!blinking)
                    {
                        _blinkTimer.Stop();
                    }
                }
                // Icons are drawn for the current phase first, and only then is the phase flipped
                // for the next tick.
                this.ShowBlink(true);
                _blinkingOn = !_blinkingOn;
            }
        }

        private void OnToolTip_Popup(object sender, PopupEventArgs e)
        {
            var ctrl = e.Control;
            for (int i = 0; i < _errorInfoList.Count; i++)
            {
                var errorInfo = (ErrorInfo)_errorInfoList[i];
                // Once the tooltip is shown over this icon, BlinkUI zeroes the record's ticks on
                // its next update, ending count-limited blinking.
                if (errorInfo.BlinkUI == ctrl)
                {
                    errorInfo.TooltipShown = true;
                    break;
                }
            }
        }

        #endregion

        /// <summary>
        ///     Retrieves the unmodifiable icon that the error provider paints as its
        ///     "!" icon.
        /// </summary>
        private static Icon StockIcon
        {
            get
            {
                // Double-checked creation. Because the field is per thread, each UI thread loads
                // its own icon.
                if (_stockIcon == null)
                {
                    lock (typeof(C1.Win.SuperTooltip.C1SuperErrorProvider))
                    {
                        if (_stockIcon == null)
                        {
                            _stockIcon = new Icon(typeof(C1.Win.SuperTooltip.C1SuperErrorProvider), "Error.ico");
                        }
                    }
                }
                return _stockIcon;
            }
        }

        internal bool IconFlipFlop
        {
            // Exposes the blink phase to BlinkUI under AlwaysBlink.
            get { return _blinkingOn; }
            set { _blinkingOn = value; }
        }

        /// <summary>
        /// Precedence is the hot image (only when requested and set), then the custom Image, then
        /// the default bitmap. The result is never null after construction.
        /// </summary>
        internal Image GetCurrentImage(bool hot)
        {
            Image current = null;
            if (hot)
            {
                current = _imageHot;
            }
            if (current == null)
            {
                current = _customImage;
            }
            if (current == null)
            {
                current = _image;
            }
            return current;
        }

        internal bool InvertAntiphase()
        {
            // Flips the flag and returns the new value, so successive calls return alternating
            // true and false.
            return _antiphaseFlipFlop = !_antiphaseFlipFlop;
        }

        private ErrorInfo FindControl(Control control)
        {
            if (control != null)
            {
                int insertionPoint = 0;
                // The insertion point is not needed for a plain lookup and is discarded.
                return FindControl(control, control.GetHashCode(), out insertionPoint);
            }
            return null;
        }

        internal void RemoveControl(ErrorInfo errorInfo)
        {
            int index = 0;
            // Uses the hash stored at insertion, so the lookup follows the same ordering the
            // record was inserted by.
            if (FindControl(errorInfo.Control, errorInfo.HashCode, out index) != null)
            {
                _errorInfoList.RemoveAt(index);
            }
        }

        private ErrorInfo EnsureControl(Control control)
        {
            if (control == null)
            {
                throw new ArgumentNullException("control");
            }
            int hash = control.GetHashCode();
            int insertionPoint = 0;
            ErrorInfo errorInfo = FindControl(control, hash, out insertionPoint);
            if (errorInfo == null)
            {
                // The new record subscribes to the control's events in its constructor.
                errorInfo = new ErrorInfo(this, control, hash);
                // Inserting at the reported point keeps the list sorted by hash.
                _errorInfoList.Insert(insertionPoint, errorInfo);
            }

            return errorInfo;
        }

        /// <summary>
        /// Binary search by hash, then a scan of neighbouring entries with equal hashes to find the
        /// exact control. On a miss, insertionPoint is where a new record keeps the list sorted.
        /// For example, with hashes [3,9] and hash 5 it returns null with insertionPoint 1. An
        /// empty list gives insertionPoint 0.
        /// </summary>
        private ErrorInfo FindControl(Control control, int hashcode, out int insertionPoint)
        {
            int errorsCount = _errorInfoList.Count;

            // Use binary search to locate the error entry.
            ErrorInfo rec = null;
            int lo = 0, hi = errorsCount - 1;
            while (lo <= hi)
            {
                int i = ((lo + hi) >> 1);
                // Compare
                rec = (ErrorInfo)_errorInfoList[i];
                if (hashcode < rec.HashCode)
                {
                    hi = i - 1;
                }
                else if (hashcode > rec.HashCode)
                {
                    lo = i + 1;
                }
                else
                {
                    // lo marks the hit. Breaking with lo <= hi tells the collision scan below that
                    // a matching hash was found.
                    lo = i;
                    break;
                }
            }

            // Widen range to account for hash collisions
            if (lo <= hi)
            {
                // hi becomes the start of the forward scan, one past the hit.
                hi = lo + 1;
                do
                {
                    // Walks backward from the hit across the run of equal hashes, stopping at
                    // index 0 or at a different hash.
                    if (rec.Control == control)
                    {
                        insertionPoint = lo;
                        return rec;
                    }
                    --lo;
                    if (lo < 0)
                        break;
                    rec = (ErrorInfo)_errorInfoList[lo];
                } while (rec.HashCode == hashcode);
                // Walks forward across the rest of the equal-hash run.
                for (; hi < errorsCount; hi++)
                {
                    rec = (ErrorInfo)_errorInfoList[hi];
                    if (rec.HashCode != hashcode)
                    {
                        break;
                    }
                    if (rec.Control == control)
                    {
                        insertionPoint = hi;
                        return rec;
                    }
                }
                // The control is not in the run, so the new record goes right after it. For
                // example, hashes [3,7,7,9] and hash 7 give insertionPoint 3.
                lo = hi;
            }
            insertionPoint = lo;

            return null;
        }

        private void OnDataSourceInitialized()
        {
            // The flag is cleared first, so the forced call below really wires the data instead of
            // deferring again.
            _initializing = false;
            if (_dataSourceDirty)
            {
                _dataSourceDirty = false;
                ChangeDataConnection(DataSource, DataMember, true);
            }
        }

        private void ChangeDataConnection(object newDataSource, string newDataMember, bool force)
        {
            // Nested calls, for example from events raised while the BindingContext resolves a
            // manager, are ignored.
            if (!_inSetDataConnection)
            {
                _inSetDataConnection = true;
                try
                {
                    // Without force, an unchanged source and member do nothing.
                    if ((_dataSource != newDataSource || _dataMember != newDataMember) || force)
                    {
                        _dataSource = newDataSource;
                        _dataMember = newDataMember;
                        // During initialization only the values are stored, and
                        // OnDataSourceInitialized does the wiring later. The finally block still
                        // clears the guard after this return.
                        if (_initializing)
                        {
                            _dataSourceDirty = true;
                            return;
                        }
                        else
                        {
                            // The old manager is always unwired before the lookup. If the context
                            // returns the same manager, wiring it again therefore does not double
                            // the handlers.
                            UnwireDataSource(_errorBindingManager);

                            if (_parentControl != null && _dataSource != null && _parentControl.BindingContext != null)
                            {
                                _errorBindingManager = _parentControl.BindingContext[_dataSource, _dataMember];
                            }
                            else
                            {
                                _errorBindingManager = null;
                            }
                            WireDataSource(_errorBindingManager);
                        }
                    }
                }
                finally
                {
                    _inSetDataConnection = false;
                }
            }
        }

        private void WireDataSource(BindingManagerBase dataManager)
        {
            if (dataManager != null)
            {
                // CurrentChanged rereads errors when the position moves, and BindingComplete
                // applies per-binding error text.
                dataManager.CurrentChanged += new EventHandler(this.OnErrorBinding_Changed);
                dataManager.BindingComplete += new BindingCompleteEventHandler(this.OnErrorBinding_BindingComplete);
                CurrencyManager currencyManager = dataManager as CurrencyManager;
                if (currencyManager != null)
                {
                    // Only a CurrencyManager has a list, so item, list and binding-collection
                    // changes are tracked only in that case.
                    currencyManager.ItemChanged += new ItemChangedEventHandler(this.OnDataSourceItemChanged);
                    currencyManager.ListChanged += new ListChangedEventHandler(this.OnDataSourceListChanged);
                    currencyManager.Bindings.CollectionChanged += new CollectionChangeEventHandler(this.OnBindingsChanged);
                }
                // Hooks each binding, then shows the current item's errors at once.
                WireBindings(dataManager, true);
                OnErrorBinding_Changed(_errorBindingManager, EventArgs.Empty);
            }
        }
        
        private void UnwireDataSource(BindingManagerBase dataManager)
        {
            if (dataManager != null)
            {
                dataManager.CurrentChanged -= new EventHandler(this.OnErrorBinding_Changed);
                dataManager.BindingComplete -= new BindingCompleteEventHandler(this.OnErrorBinding_BindingComplete);
                CurrencyManager currencyManager = dataManager as CurrencyManager;
                if (currencyManager != null)
                {
                    currencyManager.ItemChanged -= new ItemChangedEventHandler(this.OnDataSourceItemChanged);
                    currencyManager.ListChanged -= new ListChangedEventHandler(this.OnDataSourceListChanged);
                    currencyManager.Bindings.CollectionChanged -= new CollectionChangeEventHandler(this.OnBindingsChanged);
                }
                // Removes the per-binding handlers added by WireBindings.
                WireBindings(dataManager, false);
            }
        }

        /// <summary>
        /// Mono raises BindingComplete on each Binding but not on its BindingManagerBase, so the
        /// bindings themselves are listened to as well. Each handler is removed before it is added,
        /// so a binding never gets it twice.
        /// </summary>
        private void WireBindings(BindingManagerBase dataManager, bool wire)
        {
            foreach (Binding binding in dataManager.Bindings)
            {
                // Removing first means a binding never ends up with the handler twice, even when
                // it is wired repeatedly.
                binding.BindingComplete -= new BindingCompleteEventHandler(this.OnBinding_BindingComplete);
                if (wire)
                {
                    binding.BindingComplete += new BindingCompleteEventHandler(this.OnBinding_BindingComplete);
                }
            }
        }

        internal void StartBlinking()
        {
            // Created on first need and reused afterwards. Dispose releases it.
            if (_blinkTimer == null)
            {
                _blinkTimer = new Timer();
                _blinkTimer.Tick += new EventHandler(this.OnBlinkTimerTick);
            }
            // A timer that is already running keeps its interval. The BlinkRate setter updates it
            // separately.
            if (!_blinkTimer.Enabled)
            {
                _blinkTimer.Interval = _blinkRate;
                _blinkTimer.Enabled = true;
            }
        }

        internal void StopBlinking()
        {
            // Redraws only when the timer was actually running, using anim false so no counters
            // change.
            if (_blinkTimer != null && _blinkTimer.Enabled)
            {
                _blinkTimer.Enabled = false;
                this.ShowBlink(false);
            }
        }

        internal void ShowBlink(bool anim)
        {
            int errorsCount = _errorInfoList.Count;
            // anim true comes only from timer ticks and lets icons count down. false just relays
            // and repaints them.
            for (int i = 0; i < errorsCount; ++i)
            {
                ((ErrorInfo)_errorInfoList[i]).ShowBlink(anim);
            }
        }

        /// <summary>
        /// Per-control record holding the error text, icon placement, the BlinkUI icon and the
        /// blink tick counter. It owns the icon and the subscriptions to the control's events.
        /// </summary>
        internal class ErrorInfo
        {
            private BlinkUI blinkUI;
            private C1SuperErrorProvider owner;
            private Control boundControl;
            private int iconPadding = 0;
            private ErrorIconAlignment iconAlignment = ErrorIconAlignment.MiddleRight;
            private int blinkTicksLeft;
            /// <summary>
            /// Captured once at creation, because the owner's list order depends on it.
            /// </summary>
            private int hashCode;
            private string errorString = string.Empty;
            private bool tooltipShown;

            public ErrorInfo(C1SuperErrorProvider owner, Control control, int hashCode)
            {
                this.owner = owner;
                this.boundControl = control;
                this.hashCode = hashCode;
                // These handlers are removed in Clear or when the control is disposed.
                EnsureHandlers();
            }

            public void Clear()
            {
                DestroyBlinkUI();
                RemoveHandlers();
            }

            public int HashCode
            {
                get { return hashCode; }
            }

            public Control Control
            {
                get { return boundControl; }
            }

            public BlinkUI BlinkUI
            {
                get { return blinkUI; }
            }

            public string Error
            {
                get
                {
                    return errorString;
                }
                set
                {
                    if (value == null)
                    {
                        value = string.Empty;
                    }
                    // Under AlwaysBlink the same text still re-runs this block. Clearing
                    // tooltipShown lets count-limited blinking start again for new text.
                    if (errorString != value || this.owner.BlinkStyle == ErrorBlinkStyle.AlwaysBlink)
                    {
                        errorString = value;
                        tooltipShown = false;
                        if (value.Length == 0)
                        {
                            // The record stays in the list, and only the icon and its tooltip
                            // entry are removed.
                            DestroyBlinkUI();
                        }
                        else
                        {
                            // CreateBlinkUI may do nothing yet if the control is not created or
                            // visible. HandleCreated and VisibleChanged retry later.
                            CreateBlinkUI();
                        }
                    }
                }
            }

            public ErrorIconAlignment IconAlignment
            {
                get { return iconAlignment; }
                set
                {
                    if (iconAlignment != value)
                    {
                        iconAlignment = value;
                        // Relays the icon at its new position.
                        ShowBlink(false);
                    }
                }
            }

            public int IconPadding
            {
                get { return iconPadding; }
                set
                {
                    if (iconPadding != value)
                    {
                        iconPadding = value;
                        // Relays the icon with the new gap.
                        ShowBlink(false);
                    }
                }
            }

            public int BlinkTicksLeft
            {
                get { return blinkTicksLeft; }
                set { blinkTicksLeft = value; }
            }

            public bool TooltipShown
            {
                get
                {
                    return tooltipShown;
                }
                set
                {
                    tooltipShown = value;
                }
            }

            private void EnsureHandlers()
            {
                boundControl.HandleCreated += new EventHandler(OnBoundControlHandleCreated);
                boundControl.HandleDestroyed += new EventHandler(OnBoundControlHandleDestroyed);
                boundControl.LocationChanged += new EventHandler(OnBoundControlChanged);
                boundControl.SizeChanged += new EventHandler(OnBoundControlChanged);
                boundControl.VisibleChanged += new EventHandler(OnBoundControlVisibleChanged);
                boundControl.ParentChanged += new EventHandler(OnBoundControlParentChanged);
                boundControl.Disposed += new EventHandler(OnBoundControlDisposed);
            }

            private void RemoveHandlers()
            {
                boundControl.HandleCreated -= new EventHandler(OnBoundControlHandleCreated);
                boundControl.HandleDestroyed -= new EventHandler(OnBoundControlHandleDestroyed);
                boundControl.LocationChanged -= new EventHandler(OnBoundControlChanged);
                boundControl.SizeChanged -= new EventHandler(OnBoundControlChanged);
                boundControl.VisibleChanged -= new EventHandler(OnBoundControlVisibleChanged);
                boundControl.ParentChanged -= new EventHandler(OnBoundControlParentChanged);
                boundControl.Disposed -= new EventHandler(OnBoundControlDisposed);

                // Clearing the text makes any later CreateBlinkUI call do nothing for this record.
                errorString = string.Empty;
            }

            private void OnBoundControlChanged(object sender, EventArgs e)
            {
                // The icon follows the control when it moves or resizes.
                this.ShowBlink(false);
            }

            private void OnBoundControlHandleCreated(object sender, EventArgs e)
            {
                CreateBlinkUI();
            }

            private void OnBoundControlHandleDestroyed(object sender, EventArgs e)
            {
                DestroyBlinkUI();
            }

            private void OnBoundControlVisibleChanged(object sender, EventArgs e)
            {
                // Rebuilt on visibility changes. CreateBlinkUI succeeds only for a visible
                // control, so a hidden control loses its icon, and showing it again restarts
                // blinking.
                DestroyBlinkUI();
                CreateBlinkUI();
            }

            private void OnBoundControlParentChanged(object sender, EventArgs e)
            {
                // The icon must move into the new parent's Controls, so it is rebuilt there.
                DestroyBlinkUI();
                CreateBlinkUI();
            }

            private void OnBoundControlDisposed(object sender, EventArgs e)
            {
                RemoveHandlers();
                // Drops the record from the owner's list, so it is no longer found or blinked.
                owner.RemoveControl(this);
            }

            private void CreateBlinkUI()
            {
                if (errorString.Length > 0)
                {
                    // The icon is created only once, and only when the control's handle exists or
                    // is being recreated. The control must also be visible and its parent alive.
                    if (blinkUI == null && (boundControl.Created || boundControl.RecreatingHandle))
                    {
                        if (boundControl.Visible)
                        {
                            Control parent = boundControl.Parent;
                            if (parent != null && !parent.Disposing && !parent.IsDisposed)
                            {
                                blinkUI = new BlinkUI(owner, this);
                                // The icon is a sibling inside the parent, so it can sit outside
                                // the control's bounds. BringToFront keeps it above the other
                                // siblings.
                                parent.Controls.Add(this.blinkUI);
                                blinkUI.BringToFront();
                                blinkUI.UpdateBoundsAndState(false);
                            }
                        }
                    }

                    // Runs even when the icon already existed, so the tooltip always carries the
                    // latest text.
                    if (blinkUI != null && owner.ToolTip != null)
                    {
                        owner.ToolTip.SetToolTip(blinkUI, errorString);
                    }

                    if (blinkUI != null)
                    {
                        // Alternating values put neighbouring icons in opposite phase. The BlinkOn
                        // getter ignores this when Antiphased is off.
                        blinkUI.BlinkOn = owner.InvertAntiphase();

                        if (owner.BlinkStyle == ErrorBlinkStyle.BlinkIfDifferentError)
                        {
                            // BlinkCount 5 gives 10 ticks. Each tick shows the icon when the count
                            // is even and then decrements it, so ticks 10 down to 1 give five
                            // shown and five hidden states. At 0 the icon stays shown.
                            blinkTicksLeft = owner.BlinkCount * 2;
                            if (blinkUI.BlinkOn)
                            {
                                // In case of antiphase blinking
                                // start one tick further on (odd, so hidden first),
                                // which keeps BlinkCount blinks
                                blinkTicksLeft--;
                            }
                        }
                        else
                        {
                            // AlwaysBlink does not count ticks, and NeverBlink does not blink.
                            blinkTicksLeft = 0;
                        }

                        if (owner.BlinkStyle != ErrorBlinkStyle.NeverBlink)
                        {
                            // Starting an already running timer does nothing, so every new icon
                            // can call this.
                            owner.StartBlinking();
                        }
                    }
                }
            }

            private void DestroyBlinkUI()
            {
                if (blinkUI != null)
                {
                    // A zero counter keeps a removed icon from holding the count-limited timer
                    // alive.
                    blinkTicksLeft = 0;
                    if (owner.ToolTip != null)
                    {
                        owner.ToolTip.SetToolTip(blinkUI, null);
                    }
                    // The parent is read before Dispose detaches the icon. Invalidate then erases
                    // the area the icon covered.
                    Control parent = blinkUI.Parent;
                    blinkUI.Dispose();
                    blinkUI = null;
                    if (parent != null && !parent.Disposing && !parent.IsDisposed)
                    {
                        parent.Invalidate();
                    }
                }
            }

            /// <summary>
            /// Coordinates are in the parent's client space, because the control's Bounds and the
            /// icon share the parent. For example, Bounds (100,20,80,24), a 16×16 image,
            /// MiddleRight and padding 3 give (183,24,16,16).
            /// </summary>
            internal Rectangle GetUIRect(bool hot)
            {
                int left = 0, top = 0;
                // The size comes from the image in use, so a hot image of another size changes the
                // icon's bounds.
                Size iconSize = owner.GetCurrentImage(hot).Size;

                Rectangle rect = boundControl.Bounds;
                switch (iconAlignment)
                {
                    case ErrorIconAlignment.TopLeft:
                    case ErrorIconAlignment.MiddleLeft:
                    case ErrorIconAlignment.BottomLeft:
                        // Left alignments place the icon before the control, leaving the padding
                        // as a gap.
                        left = rect.Left - iconSize.Width - iconPadding;
                        break;
                    case ErrorIconAlignment.TopRight:
                    case ErrorIconAlignment.MiddleRight:
                    case ErrorIconAlignment.BottomRight:
                        left = rect.Right + iconPadding;
                        break;
                }
                switch (iconAlignment)
                {
                    case ErrorIconAlignment.TopLeft:
                    case ErrorIconAlignment.TopRight:
                        top = rect.Top;
                        break;
                    case ErrorIconAlignment.MiddleLeft:
                    case ErrorIconAlignment.MiddleRight:
                        // Integer division centres the icon. A control shorter than the icon puts
                        // it slightly above the control's top.
                        top = rect.Top + (rect.Height - iconSize.Height) / 2;
                        break;
                    case ErrorIconAlignment.BottomLeft:
                    case ErrorIconAlignment.BottomRight:
                        top = rect.Bottom - iconSize.Height;
                        break;
                }
                return new Rectangle(left, top, iconSize.Width, iconSize.Height);
            }

            internal void ShowBlink(bool anim)
            {
                // Records without an icon have nothing to update.
                if (blinkUI != null)
                {
                    blinkUI.UpdateBoundsAndState(anim);
                }
            }
        }

        /// <summary>
        /// Transparent child of the bound control's parent that paints the current error image. It
        /// handles hover, clicks and blink visibility for one ErrorInfo.
        /// </summary>
        internal class BlinkUI : Control
        {
            private ErrorInfo errorInfo;
            private C1SuperErrorProvider owner;
            private bool hotState;
            private bool blinkOn;
            /// <summary>
            /// Painting flag that is separate from Control.Visible. In a hidden blink phase the
            /// control stays in place, so hovering and its tooltip still work.
            /// </summary>
            private bool visible = true;

            public BlinkUI(C1SuperErrorProvider owner, ErrorInfo errorInfo)
            {
                this.owner = owner;
                this.errorInfo = errorInfo;
                // Not selectable, so the icon never takes focus from the form's controls.
                SetStyle(ControlStyles.Selectable, false);
                SetStyle(ControlStyles.AllPaintingInWmPaint, true);
                SetStyle(ControlStyles.UserPaint, true);
                SetStyle(ControlStyles.SupportsTransparentBackColor, true);
                BackColor = Color.Transparent;
            }

            public bool BlinkOn
            {
                // With Antiphased off every icon reports false, so they all blink in the same
                // phase.
                get { return blinkOn && owner.Antiphased; }
                set { blinkOn = value; }
            }

            public void UpdateBoundsAndState(bool anim)
            {
                // Timer ticks are ignored while hovered, so a hovered icon stays shown and its
                // counter does not decrease.
                if ((hotState == anim) && anim)
                    return;

                // Starts shown, which is also the final state under NeverBlink or while hovered.
                visible = true;
                // Bounds are recomputed on every update, so alignment, padding and image-size
                // changes take effect here.
                Bounds = errorInfo.GetUIRect(hotState);
                if (!hotState)
                {
                    if ((owner.BlinkStyle == ErrorBlinkStyle.AlwaysBlink))
                    {
                        // This is just the animation flag
                        // being inverted.  It's not really an 'on/off' 
                        // state.
                        visible = (owner.IconFlipFlop ^ BlinkOn);
                    }
                    else if ((owner.BlinkStyle == ErrorBlinkStyle.BlinkIfDifferentError))
                    {
                        if (errorInfo.TooltipShown)
                        {
                            // It means - the tooltip has been shown,
                            // the user has seen the error - no more blinking needed.
                            errorInfo.BlinkTicksLeft = 0;
                        }
                        else
                        {
                            visible = (errorInfo.BlinkTicksLeft & 1) == 0;
                            if (anim && errorInfo.BlinkTicksLeft > 0)
                            {
                                errorInfo.BlinkTicksLeft--;
                            }
                        }
                    }
                }
                // Repaints so OnPaint applies the new visibility and image.
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs pe)
            {
                if (visible)
                {
                    // Draws the hot image while hovered, scaled to the icon's bounds.
                    pe.Graphics.DrawImage(owner.GetCurrentImage(this.hotState), ClientRectangle);
                }
            }

            protected override void OnMouseClick(MouseEventArgs e)
            {
                base.OnMouseClick(e);

                // The click location is converted to screen coordinates before it is handed to
                // IconClick handlers.
                IconClickEventArgs iconClick = new IconClickEventArgs(errorInfo.Control,
                                                                      errorInfo.Error,
                                                                      e.Button, e.Clicks, PointToScreen(e.Location));
                owner.OnIconClick(iconClick);
            }

            protected override void OnMouseDoubleClick(MouseEventArgs e)
            {
                base.OnMouseDoubleClick(e);

                // The double-click location is converted to screen coordinates before it is handed
                // to IconDoubleClick handlers.
                IconClickEventArgs iconClick = new IconClickEventArgs(errorInfo.Control,
                                                                      errorInfo.Error,
                                                                      e.Button, e.Clicks, PointToScreen(e.Location));
                owner.OnIconDoubleClick(iconClick);
            }

            protected override void OnMouseEnter(EventArgs e)
            {
                base.OnMouseEnter(e);
                // change only if ImageHot property is defined
                // or BlinkStyle is not equal to BlinkStyle.NeverBlink
                if (owner.ImageHot != null || owner.BlinkStyle != ErrorBlinkStyle.NeverBlink)
                {
                    // Hovering shows the icon steadily, using the hot image if one is set.
                    hotState = true;
                    this.UpdateBoundsAndState(false);
                }
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e);
                // Leaving only redraws when hover had actually been entered.
                if (hotState)
                {
                    hotState = false;
                    this.UpdateBoundsAndState(false);
                }
            }
        }

        /// <summary>
        /// Lets the property grid offer existing tooltip components for the ToolTip property.
        /// Because GetPropertiesSupported returns true, the chosen one can be expanded to show its
        /// properties.
        /// </summary>
        internal class ToolTipTypeConverter : ComponentConverter
        {
            public ToolTipTypeConverter() : base(typeof(C1SuperTooltip))
            {
            }

            public override bool GetPropertiesSupported(ITypeDescriptorContext context)
            {
                return true;
            }
        }
    }
}
