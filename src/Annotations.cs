/*
 * Attached properties that decorate WPF input controls: cue-banner text, required markers, element
 * and edit trackers, an editor toolbar, a smart tag, a focus highlight, a default error template,
 * an edit context menu, a description display and settings taken from data-annotation attributes.
 * Most features follow one pattern. A property change updates an adorner already stored for the
 * element, found by scanning a per-feature dictionary keyed by weak references. If there is none,
 * the change creates the adorner in the element's AdornerLayer now or on Loaded, and Unloaded
 * removes and disposes it again. Instance handlers live on a lazily created shared instance,
 * Current, which is released once no adorner or description control is tracked. The
 * data-annotation path walks the visual tree, reads attributes on each bound source property and
 * feeds them back into IsEnabled, IsRequired, MaxLength, StringFormat and CueBanner.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Thinktecture.UIAnnotations
{
  /// <summary>
  /// Registers the attached properties and owns the static adorner dictionaries; the single
  /// instance returned by Current is the target of every instance event handler and keeps the
  /// description-display state.
  /// </summary>
  public class Annotations : FrameworkElement
  {
    #region dependency properties

    /// <summary>
    /// WPF calls a change callback only when the effective value changes, so setting the default
    /// again on a fresh element creates no adorner; the first differing value does. The same holds
    /// for every property below.
    /// </summary>
    public static readonly DependencyProperty CueBannerProperty =
      DependencyProperty.RegisterAttached("CueBanner", typeof(string), typeof(Annotations),
                                          new PropertyMetadata(
                                            "",
                                            OnCueBannerChanged));
    public static readonly DependencyProperty IsRequiredProperty =
      DependencyProperty.RegisterAttached("IsRequired", typeof(bool), typeof(Annotations),
                                          new PropertyMetadata(
                                            false,
                                            OnIsRequiredChanged));
    /// <summary>
    /// Its change callback only updates an adorner that already exists; when the required adorner
    /// is first built, OnIsRequiredLoaded reads the current value of this property instead.
    /// </summary>
    public static readonly DependencyProperty RequiredImageAlignmentProperty =
      DependencyProperty.RegisterAttached("RequiredImageAlignment", typeof(ExtensionImageAlignment), typeof(Annotations),
        new PropertyMetadata(
          ExtensionImageAlignment.Right,
          OnRequiredImageAlignmentChanged));
    public static readonly DependencyProperty ShowElementTrackerProperty =
      DependencyProperty.RegisterAttached("ShowElementTracker", typeof(bool), typeof(Annotations),
                                          new PropertyMetadata(
                                            false,
                                            OnShowElementTrackerChanged));
    /// <summary>
    /// Read at creation by both the element-tracker and the edit-tracker adorner, but its change
    /// callback only pushes new values to an existing element-tracker adorner.
    /// </summary>
    public static readonly DependencyProperty TrackerImageAlignmentProperty =
      DependencyProperty.RegisterAttached("TrackerImageAlignment", typeof(ExtensionImageAlignment), typeof(Annotations),
        new PropertyMetadata(
          ExtensionImageAlignment.Left,
          OnTrackerImageAlignmentChanged));
    public static readonly DependencyProperty AttachErrorTemplateProperty =
      DependencyProperty.RegisterAttached("AttachErrorTemplate", typeof(bool), typeof(Annotations),
                                          new PropertyMetadata(
                                            false,
                                            OnAttachErrorTemplateChanged));
    public static readonly DependencyProperty AttachEditorToolbarProperty =
      DependencyProperty.RegisterAttached("AttachEditorToolbar", typeof(bool), typeof(Annotations),
                                          new PropertyMetadata(
                                            false,
                                            OnAttachEditorToolbarChanged));
    public static readonly DependencyProperty AttachSmartTagProperty =
      DependencyProperty.RegisterAttached("AttachSmartTag", typeof(bool), typeof(Annotations),
                                          new PropertyMetadata(
                                            false,
                                            OnAttachSmartTagChanged));
    /// <summary>
    /// Read once when the smart-tag adorner is built; later changes reach the adorner only if it
    /// already exists.
    /// </summary>
    public static readonly DependencyProperty SmartTagMenuProperty =
      DependencyProperty.RegisterAttached("SmartTagMenu", typeof(ContextMenu), typeof(Annotations),
                                          new PropertyMetadata(
                                            null,
                                            OnSmartTagMenuChanged));
    public static readonly DependencyProperty AttachEditContextMenuProperty =
      DependencyProperty.RegisterAttached("AttachEditContextMenu", typeof(bool), typeof(Annotations),
                                          new PropertyMetadata(
                                            false,
                                            OnAttachEditContextMenuChanged));
    public static readonly DependencyProperty HighlightOnFocusProperty =
      DependencyProperty.RegisterAttached("HighlightOnFocus", typeof(bool), typeof(Annotations),
                                          new PropertyMetadata(
                                            false,
                                            OnHighlightOnFocusChanged));
    public static readonly DependencyProperty ShowEditTrackerProperty =
      DependencyProperty.RegisterAttached("ShowEditTracker", typeof(bool), typeof(Annotations),
                                          new PropertyMetadata(
                                            false,
                                            OnShowEditTrackerChanged));
    public static readonly DependencyProperty ApplyDataAnnotationsProperty =
      DependencyProperty.RegisterAttached("ApplyDataAnnotations", typeof(bool), typeof(Annotations),
                                          new PropertyMetadata(
                                            false,
                                            OnApplyDataAnnotationsChanged));
    /// <summary>
    /// Only acts when set on a Window or UserControl; that container's focusable descendants are
    /// hooked so their focus changes update this display control.
    /// </summary>
    public static readonly DependencyProperty DescriptionDisplayControlProperty =
      DependencyProperty.RegisterAttached("DescriptionDisplayControl", typeof(FrameworkElement), typeof(Annotations),
                                          new PropertyMetadata(
                                            null,
                                            OnDescriptionDisplayControlChanged));
    /// <summary>
    /// Read from the container in OnShowDescriptionLostFocus; setting it has no other effect.
    /// </summary>
    public static readonly DependencyProperty DescriptionDefaultTextProperty =
      DependencyProperty.RegisterAttached("DescriptionDefaultText", typeof(string), typeof(Annotations),
                                          new PropertyMetadata("",
                                            OnDescriptionDefaultTextChanged));

    #endregion

    #region statics

    /// <summary>
    /// Keys are WeakReference objects, which compare by reference, so finding an element's entry
    /// means scanning the keys and comparing each Target; a key whose IsAlive is false marks an
    /// element that is gone and is pruned during that scan.
    /// </summary>
    static Annotations()
    {
      _traceSource = new TraceSource("Thinktecture.UIAnnotations");
      _cueBannerAdorners = new Dictionary<WeakReference, CueBannerAdorner>();
      _requiredAdorners = new Dictionary<WeakReference, RequiredFieldAdorner>();
      _elementTrackerAdorners = new Dictionary<WeakReference, ElementTrackerAdorner>();
      _toolbarAdorners = new Dictionary<WeakReference, GenericAdorner>();
      _smartTagAdorners = new Dictionary<WeakReference, SmartTagAdorner>();
      _highlightOnFocusAdorners = new Dictionary<WeakReference, GenericAdorner>();
      _editTrackerAdorners = new Dictionary<WeakReference, EditTrackerAdorner>();

      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_Ctor, "Ctor");
    }

    /// <summary>
    /// Created on first use and dropped again by DisposeCurrent once every adorner dictionary and
    /// the list of description controls are empty. The next access then builds a new instance.
    /// </summary>
    private static Annotations Current
    {
      get
      {
        if (_current == null)
        {
          _current = new Annotations();
        }
        return _current;
      }
    }

    #endregion

    #region private methods

    #region disposing

    /// <summary>
    /// Removes the element's entry from the dictionary GetAdornerDict picks, detaches that adorner
    /// from its layer, disposes it when it implements IDisposable, and finally lets DisposeCurrent
    /// release the shared instance if nothing is tracked any more.
    /// </summary>
    private void RemoveElement(DependencyObject obj)
    {
      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_RemoveElement, "{0}", TraceHelpers.GetElementName(obj));

      Adorner adorner;
      WeakReference weakRef;
      IDictionary[] dicts = GetAdornerDictionaries();
      IDictionary dict = GetAdornerDict(obj, dicts, out weakRef, out adorner);

      if (dict != null
        && weakRef != null)
      {
        if (adorner != null)
        {
          // The layer is looked up from the adorner itself; if none is found only a warning is
          // traced, and the entry below is still removed.
          AdornerLayer layer = AdornerLayer.GetAdornerLayer(adorner);
          if (layer != null)
          {
            layer.Remove(adorner);
          }
          else
          {
            TraceHelpers.TraceWarning(_traceSource, TraceId.Annotations_RemoveElement, "Can't remove adorner \"{0}\"!", adorner.ToString());
          }

          IDisposable disposableAdorner = adorner as IDisposable;
          if (disposableAdorner != null)
          {
            disposableAdorner.Dispose();
          }
        }
        else
        {
          TraceHelpers.TraceWarning(_traceSource, TraceId.Annotations_RemoveElement, "Can't get adorner for element \"{0}\"!", obj.ToString());
        }

        // Dropping the entry even after a failed layer removal means the next change of the
        // property finds no adorner and takes the creation path rather than updating a detached
        // one.
        dict.Remove(weakRef);
      }
      else
      {
        TraceHelpers.TraceWarning(_traceSource, TraceId.Annotations_RemoveElement, "Can't find adorner dict for \"{0}\"!", obj.ToString());
      }

      // Runs after every removal, so the shared instance disappears as soon as the last tracked
      // element unloads.
      DisposeCurrent();
    }

    /// <summary>
    /// The instance is kept while it tracks description controls, because their focus handlers
    /// and the list that removes them live on it.
    /// </summary>
    private static void DisposeCurrent()
    {
      IDictionary[] dicts = GetAdornerDictionaries();

      // Worked cases: with two description controls tracked the result stays false whatever the
      // dictionaries hold; with none tracked but one cue-banner entry it turns false in the loop;
      // only with zero description controls and all seven dictionaries empty is Current released.
      bool empty = _current == null || _current._showDescriptionControls.Count == 0;
      foreach (IDictionary dict in dicts)
      {
        if (dict.Keys.Count > 0)
        {
          empty = false;
          break;
        }
      }

      if (empty)
      {
        _current = null;
        TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_DisposeCurrent, "Current disposed.");
      }
    }

    #endregion

    #region dictionaries

    /// <summary>
    /// Builds a new array over the same dictionaries each call; the order matters because
    /// GetAdornerDict keeps the last dictionary in this order that contains the element.
    /// </summary>
    private static IDictionary[] GetAdornerDictionaries()
    {
      return new IDictionary[]{
        _cueBannerAdorners,
        _requiredAdorners,
        _elementTrackerAdorners,
        _toolbarAdorners,
        _smartTagAdorners,
        _highlightOnFocusAdorners,
        _editTrackerAdorners
      };
    }

    /// <summary>
    /// Searches every dictionary for the element and returns the matching dictionary, key and
    /// adorner, or null with a warning when none matches; along the way it prunes dead keys from
    /// each dictionary it visits.
    /// </summary>
    private static IDictionary GetAdornerDict(DependencyObject obj, IDictionary[] dicts, out WeakReference weakRef, out Adorner adorner)
    {
      IDictionary correctDict = null;
      weakRef = null;
      adorner = null;

      if (obj == null)
      {
        return null;
      }

      // Dead keys are collected and removed after the inner loop, because removing from a
      // Dictionary while enumerating its Keys throws InvalidOperationException.
      List<WeakReference> brokenReferences = new List<WeakReference>();

      foreach (IDictionary dict in dicts)
      {
        foreach (WeakReference key in dict.Keys)
        {
          if (key.IsAlive)
          {
            // No break here: an element held in several dictionaries is overwritten by each later
            // match, so the last matching dictionary in GetAdornerDictionaries order is returned.
            if (key.Target.Equals(obj))
            {
              weakRef = key;
              adorner = dict[key] as Adorner;
              correctDict = dict;
            }
          }
          else
          {
            brokenReferences.Add(key);
          }
        }

        foreach (WeakReference key in brokenReferences)
        {
          TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_GetAdornerDict, "Removing adorner \"{0}\" from dictionary because associated item is disposed.", dict[key].ToString());
          dict.Remove(key);
        }
        // The list is reset per dictionary because each collected key belongs only to the
        // dictionary it was found in.
        brokenReferences.Clear();
      }

      if (correctDict != null)
      {
        return correctDict;
      }

      TraceHelpers.TraceWarning(_traceSource, TraceId.Annotations_GetAdorner, "Can't find adorner dictionary for element \"{0}\"!", TraceHelpers.GetElementName(obj));
      return null;
    }

    /// <summary>
    /// Shared Unloaded handler for all adorner features; each feature's Loaded handler adds its own
    /// subscription, and each call removes one subscription and one tracked entry.
    /// </summary>
    private void OnElementUnloaded(object sender, RoutedEventArgs e)
    {
      FrameworkElement element = sender as FrameworkElement;
      // RemoveHandler matches a delegate by target and method, so this only detaches a
      // subscription that was made with a delegate on this same instance.
      element.RemoveHandler(FrameworkElement.UnloadedEvent, new RoutedEventHandler(OnElementUnloaded));

      Current.RemoveElement(element);
    }

    /// <summary>
    /// Looks the element up in one dictionary by reference identity and returns its adorner or
    /// null; null sends the change callbacks to the creation path. Dead keys are pruned after the
    /// scan for the same reason as in GetAdornerDict.
    /// </summary>
    private static Adorner GetAdorner(DependencyObject obj, IDictionary dict)
    {
      if (obj == null)
      {
        return null;
      }

      Adorner correctAdorner = null;

      List<WeakReference> brokenReferences = new List<WeakReference>();

      foreach (WeakReference key in dict.Keys)
      {
        if (key.IsAlive)
        {
          if (key.Target == obj)
          {
            correctAdorner = (Adorner)dict[key];
          }
        }
        else
        {
          brokenReferences.Add(key);
        }
      }

      foreach (WeakReference key in brokenReferences)
      {
        TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_GetAdorner, "Removing adorner \"{0}\" from dictionary because associated item is disposed.", dict[key].ToString());
        dict.Remove(key);
      }

      return correctAdorner;
    }

    #endregion

    #region helper method for editor toolbar click event

    /// <summary>
    /// Resolves the text-editing part of a control: a TextBox is returned as is, a ComboBox or
    /// DatePicker yields the TextBox named by its template part, and anything else, or a missing
    /// template, yields null.
    /// </summary>
    private static TextBox GetTextBox(object element)
    {
      if (element is TextBox)
      {
        return (TextBox)element;
      }
      else if (element is ComboBox)
      {
        ComboBox comboBox = element as ComboBox;
        if (comboBox.Template != null)
        {
          return comboBox.Template.FindName("PART_EditableTextBox", comboBox) as TextBox;
        }
        else
        {
          TraceHelpers.TraceWarning(_traceSource, TraceId.Annotations_GetTextBox, "Can't find ComboBox editor in \"{0}\"", TraceHelpers.GetElementName(comboBox));
        }
      }
      else if (element is DatePicker)
      {
        DatePicker datePicker = element as DatePicker;
        if (datePicker.Template != null)
        {
          return datePicker.Template.FindName("PART_TextBox", datePicker) as TextBox;
        }
        else
        {
          TraceHelpers.TraceWarning(_traceSource, TraceId.Annotations_GetTextBox, "Can't find DatePicker editor in \"{0}\"", TraceHelpers.GetElementName(datePicker));
        }
      }

      return null;
    }

    #endregion

    #region cue banner

    /// <summary>
    /// Skips work in the designer. An existing adorner just receives the new text; otherwise the
    /// adorner is created once the element can reach an adorner layer.
    /// </summary>
    private static void OnCueBannerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      if (DesignerProperties.GetIsInDesignMode(d))
      {
        return;
      }
      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AttachedPropertyChanged, "CueBanner for \"{0}\"", TraceHelpers.GetElementName(d));

      FrameworkElement element = d as FrameworkElement;
      if (element != null)
      {
        string value = (string)e.NewValue;
        CueBannerAdorner adorner = GetAdorner(d, _cueBannerAdorners) as CueBannerAdorner;
        if (adorner != null)
        {
          adorner.CueBanner = value;
        }
        else
        {
          // GetAdornerLayer can only find a layer once the element sits under an AdornerDecorator
          // in a loaded tree. Creation is therefore deferred to Loaded if needed; the Loaded
          // handler also recreates the adorner that an unload removed.
          if (element.IsLoaded)
          {
            // Loaded has already fired, so the adorner is built at once; the handler is still
            // added so that a later reload rebuilds the adorner that Unloaded removed.
            Current.OnCueBannerLoaded(element, new RoutedEventArgs());
            element.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(Current.OnCueBannerLoaded));
          }
          else
          {
            element.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(Current.OnCueBannerLoaded));
          }
        }
      }
    }
    /// <summary>
    /// Builds the cue-banner adorner from the property value current at load time, not from the
    /// value that triggered the change, adds it to the layer, records it under a weak key and
    /// schedules removal on Unload.
    /// </summary>
    private void OnCueBannerLoaded(object sender, RoutedEventArgs e)
    {
      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AdornerCreated, "CueBanner for \"{0}\"", TraceHelpers.GetElementName(sender));

      UIElement element = sender as UIElement;
      string value = (string)element.GetValue(CueBannerProperty);

      CueBannerAdorner carrier = new CueBannerAdorner(element, value);
      AdornerLayer layer = AdornerLayer.GetAdornerLayer(element);
      layer.Add(carrier);
      _cueBannerAdorners.Add(new WeakReference(element), carrier);

      element.AddHandler(FrameworkElement.UnloadedEvent, new RoutedEventHandler(Current.OnElementUnloaded));
    }
    public static void SetCueBanner(UIElement element, string value)
    {
      element.SetValue(CueBannerProperty, value);
    }
    /// <summary>
    /// Limits where designers offer this attached property to Control and derived types; the same
    /// attribute appears on the other getters.
    /// </summary>
    [AttachedPropertyBrowsableForType(typeof(Control))]
    public static string GetCueBanner(UIElement element)
    {
      return (string)element.GetValue(CueBannerProperty);
    }

    #endregion

    #region required



    /// <summary>
    /// Same update-or-create pattern as the cue banner; setting false on an existing adorner passes
    /// false to it rather than removing it.
    /// </summary>
    private static void OnIsRequiredChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      if (DesignerProperties.GetIsInDesignMode(d))
      {
        return;
      }
      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AttachedPropertyChanged, "IsRequired for \"{0}\"", TraceHelpers.GetElementName(d));

      FrameworkElement element = d as FrameworkElement;
      if (element != null)
      {
        bool value = (bool)e.NewValue;
        RequiredFieldAdorner adorner = GetAdorner(d, _requiredAdorners) as RequiredFieldAdorner;

        if (adorner != null)
        {
          adorner.IsRequired = value;
        }
        else
        {
          if (element.IsLoaded)
          {
            Current.OnIsRequiredLoaded(element, new RoutedEventArgs());
            element.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(Current.OnIsRequiredLoaded));
          }
          else
          {
            element.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(Current.OnIsRequiredLoaded));
          }
        }
      }
    }
    private void OnIsRequiredLoaded(object sender, RoutedEventArgs e)
    {
      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AdornerCreated, "IsRequired for \"{0}\"", TraceHelpers.GetElementName(sender));

      UIElement element = sender as UIElement;
      // Both the required flag and RequiredImageAlignment are read here, so an alignment set
      // before the adorner exists still takes effect.
      bool isRequired = GetIsRequired(element);
      ExtensionImageAlignment alignment = GetRequiredImageAlignment(element);

      RequiredFieldAdorner carrier = new RequiredFieldAdorner(element, isRequired, alignment);
      AdornerLayer layer = AdornerLayer.GetAdornerLayer(element);
      layer.Add(carrier);
      _requiredAdorners.Add(new WeakReference(element), carrier);

      element.AddHandler(FrameworkElement.UnloadedEvent, new RoutedEventHandler(Current.OnElementUnloaded));
    }
    public static void SetIsRequired(UIElement element, bool value)
    {
      element.SetValue(IsRequiredProperty, value);
    }
    [AttachedPropertyBrowsableForType(typeof(Control))]
    public static bool GetIsRequired(UIElement element)
    {
      return (bool)element.GetValue(IsRequiredProperty);
    }

    #endregion

    #region required image alignment

    /// <summary>
    /// With no required adorner yet the change is ignored here; the value is picked up later when
    /// OnIsRequiredLoaded runs.
    /// </summary>
    private static void OnRequiredImageAlignmentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      if (DesignerProperties.GetIsInDesignMode(d))
      {
        return;
      }
      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AttachedPropertyChanged, "RequiredImageAlignment for \"{0}\"", TraceHelpers.GetElementName(d));

      RequiredFieldAdorner adorner = GetAdorner(d, _requiredAdorners) as RequiredFieldAdorner;

      if (adorner != null)
      {
        ExtensionImageAlignment value = (ExtensionImageAlignment)e.NewValue;
        adorner.Alignment = value;
      }
    }
    public static void SetRequiredImageAlignment(UIElement element, ExtensionImageAlignment value)
    {
      element.SetValue(RequiredImageAlignmentProperty, value);
    }
    [AttachedPropertyBrowsableForType(typeof(Control))]
    public static ExtensionImageAlignment GetRequiredImageAlignment(UIElement element)
    {
      return (ExtensionImageAlignment)element.GetValue(RequiredImageAlignmentProperty);
    }

    #endregion

    #region show tracker

    /// <summary>
    /// Same update-or-create pattern; an existing adorner gets ShowTracker toggled instead of being
    /// removed.
    /// </summary>
    private static void OnShowElementTrackerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      if (DesignerProperties.GetIsInDesignMode(d))
      {
        return;
      }
      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AttachedPropertyChanged, "ShowElementTracker for \"{0}\"", TraceHelpers.GetElementName(d));

      FrameworkElement element = d as FrameworkElement;
      if (element != null)
      {
        bool value = (bool)e.NewValue;
        ElementTrackerAdorner adorner = GetAdorner(d, _elementTrackerAdorners) as ElementTrackerAdorner;

        if (adorner != null)
        {
          adorner.ShowTracker = value;
        }
        else
        {
          if (element.IsLoaded)
          {
            Current.OnShowElementTrackerLoaded(element, new RoutedEventArgs());
            element.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(Current.OnShowElementTrackerLoaded));
          }
          else
          {
            element.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(Current.OnShowElementTrackerLoaded));
          }
        }
      }
    }
    private void OnShowElementTrackerLoaded(object sender, RoutedEventArgs e)
    {
      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AdornerCreated, "ShowElementTracker for \"{0}\"", TraceHelpers.GetElementName(sender));

      UIElement element = sender as UIElement;
      // Both values come from the element at load time; TrackerImageAlignment is shared with the
      // edit tracker.
      bool showTracker = GetShowElementTracker(element);
      ExtensionImageAlignment alignment = GetTrackerImageAlignment(element);

      ElementTrackerAdorner carrier = new ElementTrackerAdorner(element, showTracker, alignment);
      AdornerLayer layer = AdornerLayer.GetAdornerLayer(element);
      layer.Add(carrier);
      _elementTrackerAdorners.Add(new WeakReference(element), carrier);

      element.AddHandler(FrameworkElement.UnloadedEvent, new RoutedEventHandler(Current.OnElementUnloaded));
    }
    public static void SetShowElementTracker(UIElement element, bool value)
    {
      element.SetValue(ShowElementTrackerProperty, value);
    }
    [AttachedPropertyBrowsableForType(typeof(Control))]
    public static bool GetShowElementTracker(UIElement element)
    {
      return (bool)element.GetValue(ShowElementTrackerProperty);
    }

    #endregion

    #region show tracker image alignment

    private static void OnTrackerImageAlignmentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      if (DesignerProperties.GetIsInDesignMode(d))
      {
        return;
      }
      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AttachedPropertyChanged, "TrackerImageAlignment for \"{0}\"", TraceHelpers.GetElementName(d));

      // Only the element-tracker adorner is updated; an edit-tracker adorner keeps the alignment
      // read when it was created.
      ElementTrackerAdorner adorner = GetAdorner(d, _elementTrackerAdorners) as ElementTrackerAdorner;
      if (adorner != null
        && e.NewValue != null)
      {
        ExtensionImageAlignment value = (ExtensionImageAlignment)e.NewValue;
        adorner.Alignment = value;
      }
    }
    public static void SetTrackerImageAlignment(UIElement element, ExtensionImageAlignment value)
    {
      element.SetValue(TrackerImageAlignmentProperty, value);
    }
    [AttachedPropertyBrowsableForType(typeof(Control))]
    public static ExtensionImageAlignment GetTrackerImageAlignment(UIElement element)
    {
      return (ExtensionImageAlignment)element.GetValue(TrackerImageAlignmentProperty);
    }

    #endregion

    #region default error template

    /// <summary>
    /// Not adorner-based: true loads the "ErrorTemplate" entry of the library's Templates.xaml
    /// dictionary and sets it as the element's validation error template, false sets that template
    /// to null. A missing entry or one that is not a ControlTemplate leaves the template unchanged.
    /// </summary>
    private static void OnAttachErrorTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      if (DesignerProperties.GetIsInDesignMode(d))
      {
        return;
      }
      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AttachedPropertyChanged, "AttachErrorTemplate for \"{0}\"", TraceHelpers.GetElementName(d));

      bool value = (bool)e.NewValue;

      if (value)
      {
        // The relative component URI resolves to the XAML resource compiled into the assembly
        // named in its first segment.
        Uri dictionaryUri = new Uri("/Thinktecture.UIAnnotations;component/Templates.xaml", UriKind.Relative);
        ResourceDictionary templates = Application.LoadComponent(dictionaryUri) as ResourceDictionary;

        object temp = templates["ErrorTemplate"];
        if (temp != null
          && temp is ControlTemplate)
        {
          TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AdornerCreated, "AttachErrorTemplate for \"{0}\"", TraceHelpers.GetElementName(d));

          ControlTemplate template = temp as ControlTemplate;
          Validation.SetErrorTemplate(d, template);
        }
      }
      else
      {
        Validation.SetErrorTemplate(d, null);
      }
    }
    public static void SetAttachErrorTemplate(UIElement element, bool value)
    {
      element.SetValue(AttachErrorTemplateProperty, value);
    }
    [AttachedPropertyBrowsableForType(typeof(Control))]
    public static bool GetAttachErrorTemplate(UIElement element)
    {
      return (bool)element.GetValue(AttachErrorTemplateProperty);
    }

    #endregion

    #region editor toolbar

    /// <summary>
    /// Same update-or-create pattern; an existing toolbar adorner only has its Visible flag
    /// changed.
    /// </summary>
    private static void OnAttachEditorToolbarChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      if (DesignerProperties.GetIsInDesignMode(d))
      {
        return;
      }
      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AttachedPropertyChanged, "AttachEditorToolbar for \"{0}\"", TraceHelpers.GetElementName(d));

      FrameworkElement element = d as FrameworkElement;
      if (element != null)
      {
        bool value = (bool)e.NewValue;

        GenericAdorner adorner = GetAdorner(d, _toolbarAdorners) as GenericAdorner;
        if (adorner != null)
        {
          adorner.Visible = value;
        }
        else
        {
          if (element.IsLoaded)
          {
            Current.OnEditorToolbarLoaded(element, new RoutedEventArgs());
            element.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(Current.OnEditorToolbarLoaded));
          }
          else
          {
            element.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(Current.OnEditorToolbarLoaded));
          }
        }
      }
    }
    /// <summary>
    /// Wraps a Control using the "EditorToolbarTemplate" template in a GenericAdorner placed above
    /// the element at its right edge, outside vertically and inside horizontally, with a 2-unit
    /// bottom margin; its initial visibility comes from AttachEditorToolbar.
    /// </summary>
    private void OnEditorToolbarLoaded(object sender, RoutedEventArgs e)
    {
      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AdornerCreated, "EditorToolbar for \"{0}\"", TraceHelpers.GetElementName(sender));

      UIElement element = sender as UIElement;

      Uri dictionaryUri = new Uri("/Thinktecture.UIAnnotations;component/Templates.xaml", UriKind.Relative);
      ResourceDictionary templates = Application.LoadComponent(dictionaryUri) as ResourceDictionary;

      ControlTemplate t = templates["EditorToolbarTemplate"] as ControlTemplate;
      Control c = new Control();
      c.Template = t;
      // Template parts can only be found once the control's template is applied, so wiring the
      // buttons waits for the control's own Loaded event.
      c.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(OnEditorToolbarControlLoaded));

      GenericAdorner carrier = new GenericAdorner(
        element,
        c,
        GetAttachEditorToolbar(element),
        AdornerVerticalAlignment.Top,
        AdornerHorizontalAlignment.Right,
        AdornerPlacement.VerticalOuterHorizontalInner,
        new Thickness(0, 0, 0, 2), true);

      AdornerLayer layer = AdornerLayer.GetAdornerLayer(element);
      layer.Add(carrier);
      _toolbarAdorners.Add(new WeakReference(element), carrier);

      element.AddHandler(FrameworkElement.UnloadedEvent, new RoutedEventHandler(Current.OnElementUnloaded));
    }

    /// <summary>
    /// Connects the template's delete button to the clear-text handler and, when the template has a
    /// toolbar part, the opacity fades on mouse enter and leave.
    /// </summary>
    private void OnEditorToolbarControlLoaded(object sender, RoutedEventArgs e)
    {
      Control control = sender as Control;
      Button deleteButton = control.Template.FindName("PART_DeleteItem", control) as Button;
      deleteButton.AddHandler(Button.ClickEvent, new RoutedEventHandler(OnEditorToolbarDeleteButtonClicked));

      ToolBar toolbar = control.Template.FindName("PART_Toolbar", control) as ToolBar;
      if (toolbar != null)
      {
        toolbar.AddHandler(ToolBar.MouseEnterEvent, new MouseEventHandler(toolBar_MouseEnter));
        toolbar.AddHandler(ToolBar.MouseLeaveEvent, new MouseEventHandler(toolBar_MouseLeave));
      }

      // The two animations live in instance fields and are rebuilt on each toolbar load, so every
      // toolbar hooked through Current uses the latest pair.
      _editorToolbarBlendInAnimation = new DoubleAnimation(1, new Duration(_editorToolbarBlendTimeSpan));
      _editorToolbarBlendOutAnimation = new DoubleAnimation(0.5, new Duration(_editorToolbarBlendTimeSpan));
    }
    /// <summary>
    /// Duration of both fades: TimeSpan(days, hours, minutes, seconds, milliseconds) gives 300 ms.
    /// </summary>
    private TimeSpan _editorToolbarBlendTimeSpan = new TimeSpan(0, 0, 0, 0, 300);
    private DoubleAnimation _editorToolbarBlendInAnimation = null;
    private DoubleAnimation _editorToolbarBlendOutAnimation = null;

    /// <summary>
    /// A DoubleAnimation with only a To value starts from the current animated opacity, so entering
    /// mid-fade reverses smoothly toward 1 over 300 ms.
    /// </summary>
    private void toolBar_MouseEnter(object sender, MouseEventArgs e)
    {
      ToolBar bar = sender as ToolBar;
      bar.BeginAnimation(ToolBar.OpacityProperty, _editorToolbarBlendInAnimation);
    }
    /// <summary>
    /// Fades toward 0.5 opacity rather than hiding the toolbar, again starting from the current
    /// value.
    /// </summary>
    private void toolBar_MouseLeave(object sender, MouseEventArgs e)
    {
      ToolBar bar = sender as ToolBar;
      bar.BeginAnimation(ToolBar.OpacityProperty, _editorToolbarBlendOutAnimation);
    }

    /// <summary>
    /// Shared by the toolbar delete button and the context-menu delete item: the sender's
    /// CommandTarget is resolved with GetTextBox and its text cleared. A sender that is not an
    /// ICommandSource, or a target without a text part, does nothing.
    /// </summary>
    private void OnEditorToolbarDeleteButtonClicked(object sender, RoutedEventArgs e)
    {
      ICommandSource commandSource = sender as ICommandSource;
      if (commandSource != null)
      {
        TextBox tb = GetTextBox(commandSource.CommandTarget);
        if (tb != null)
        {
          tb.Clear();
        }
      }
    }
    private void OnDeleteButtonClick(object sender, RoutedEventArgs e)
    {
      ICommandSource commandSource = sender as ICommandSource;
      if (commandSource != null)
      {
        TextBox tb = GetTextBox(commandSource.CommandTarget);
        if (tb != null)
        {
          tb.Clear();
        }
      }
    }

    public static void SetAttachEditorToolbar(UIElement element, bool value)
    {
      element.SetValue(AttachEditorToolbarProperty, value);
    }
    [AttachedPropertyBrowsableForType(typeof(Control))]
    public static bool GetAttachEditorToolbar(UIElement element)
    {
      return (bool)element.GetValue(AttachEditorToolbarProperty);
    }

    #endregion

    #region smart tag

    /// <summary>
    /// Same update-or-create pattern; an existing smart-tag adorner has its Show flag set to the
    /// new value.
    /// </summary>
    private static void OnAttachSmartTagChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      if (DesignerProperties.GetIsInDesignMode(d))
      {
        return;
      }
      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AttachedPropertyChanged, "AttachSmartTag for \"{0}\"", TraceHelpers.GetElementName(d));

      FrameworkElement element = d as FrameworkElement;
      if (element != null)
      {
        bool value = (bool)e.NewValue;
        SmartTagAdorner adorner = GetAdorner(d, _smartTagAdorners) as SmartTagAdorner;
        if (adorner != null)
        {
          adorner.Show = value;
        }
        else
        {
          if (element.IsLoaded)
          {
            Current.OnAttachSmartTagLoaded(element, new RoutedEventArgs());
            element.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(Current.OnAttachSmartTagLoaded));
          }
          else
          {
            element.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(Current.OnAttachSmartTagLoaded));
          }
        }
      }
    }
    /// <summary>
    /// Builds the smart-tag adorner from the "SmartTagTemplate" template and the element's
    /// SmartTagMenu, sets Show from AttachSmartTag and calls AddFocusHandler before adding it to
    /// the layer and tracking it.
    /// </summary>
    private void OnAttachSmartTagLoaded(object sender, RoutedEventArgs e)
    {
      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AdornerCreated, "AttachSmartTag for \"{0}\"", TraceHelpers.GetElementName(sender));

      UIElement element = sender as UIElement;

      Uri dictionaryUri = new Uri("/Thinktecture.UIAnnotations;component/Templates.xaml", UriKind.Relative);
      ResourceDictionary templates = Application.LoadComponent(dictionaryUri) as ResourceDictionary;

      ControlTemplate t = templates["SmartTagTemplate"] as ControlTemplate;

      ContextMenu menu = GetSmartTagMenu(element);
      SmartTagAdorner carrier = new SmartTagAdorner(element, t, menu);
      carrier.Show = GetAttachSmartTag(element);
      carrier.AddFocusHandler();

      AdornerLayer layer = AdornerLayer.GetAdornerLayer(element);
      layer.Add(carrier);
      _smartTagAdorners.Add(new WeakReference(element), carrier);

      element.AddHandler(FrameworkElement.UnloadedEvent, new RoutedEventHandler(Current.OnElementUnloaded));
    }
    private void OnAttachSmartTagUnloaded(object sender, RoutedEventArgs e)
    {
      OnElementUnloaded(sender, e);
    }

    public static void SetAttachSmartTag(UIElement element, bool value)
    {
      element.SetValue(AttachSmartTagProperty, value);
    }
    [AttachedPropertyBrowsableForType(typeof(Control))]
    public static bool GetAttachSmartTag(UIElement element)
    {
      return (bool)element.GetValue(AttachSmartTagProperty);
    }

    #endregion

    #region smart tag menu

    /// <summary>
    /// A new menu is handed to an existing smart-tag adorner; before the adorner exists the menu is
    /// only stored and read at creation.
    /// </summary>
    private static void OnSmartTagMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      if (DesignerProperties.GetIsInDesignMode(d))
      {
        return;
      }
      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AttachedPropertyChanged, "SmartTagMenu for \"{0}\"", TraceHelpers.GetElementName(d));

      FrameworkElement element = d as FrameworkElement;
      SmartTagAdorner adorner = GetAdorner(d, _smartTagAdorners) as SmartTagAdorner;
      if (element != null
        && adorner != null)
      {
        TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AdornerCreated, "SmartTagMenu for \"{0}\"", TraceHelpers.GetElementName(element));

        adorner.Menu = (ContextMenu)e.NewValue;
      }
    }
    public static void SetSmartTagMenu(UIElement element, ContextMenu value)
    {
      element.SetValue(SmartTagMenuProperty, value);
    }
    [AttachedPropertyBrowsableForType(typeof(Control))]
    public static ContextMenu GetSmartTagMenu(UIElement element)
    {
      return (ContextMenu)element.GetValue(SmartTagMenuProperty);
    }

    #endregion

    #region edit contextmenu

    /// <summary>
    /// Not adorner-based and never tracked in a dictionary. The Loaded handler is added only when
    /// the element is not yet loaded and is never removed, so it runs again on each later Loaded.
    /// </summary>
    private static void OnAttachEditContextMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      if (DesignerProperties.GetIsInDesignMode(d))
      {
        return;
      }
      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AttachedPropertyChanged, "AttachEditContextMenu for \"{0}\"", TraceHelpers.GetElementName(d));

      FrameworkElement element = d as FrameworkElement;
      if (element != null)
      {
        if (element.IsLoaded)
        {
          Current.OnAttachEditContextMenuLoaded(element, new RoutedEventArgs());
        }
        else
        {
          element.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(Current.OnAttachEditContextMenuLoaded));
        }
      }
    }
    /// <summary>
    /// Reads the property at run time, so both turning the menu on and turning it off go through
    /// this method.
    /// </summary>
    private void OnAttachEditContextMenuLoaded(object sender, RoutedEventArgs e)
    {
      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AdornerCreated, "AttachEditContextMenu for \"{0}\"", TraceHelpers.GetElementName(sender));

      UIElement element = sender as UIElement;
      bool value = GetAttachEditContextMenu(element);

      if (value)
      {
        Uri dictionaryUri = new Uri("/Thinktecture.UIAnnotations;component/Templates.xaml", UriKind.Relative);
        // The dictionary is loaded per call, which gives each element its own ContextMenu object
        // from the "EditContextMenu" entry.
        ResourceDictionary templates = Application.LoadComponent(dictionaryUri) as ResourceDictionary;

        ContextMenu cm = templates["EditContextMenu"] as ContextMenu;

        // Wires the first item named PART_DeleteItem to the same clear-text handler the toolbar
        // delete button uses; other items keep whatever their template defines.
        foreach (object item in cm.Items)
        {
          if (((FrameworkElement)item).Name.Equals("PART_DeleteItem"))
          {
            ((MenuItem)item).AddHandler(MenuItem.ClickEvent, new RoutedEventHandler(OnEditorToolbarDeleteButtonClicked));
            break;
          }
        }

        if (cm != null)
        {
          TextBox textBox = GetTextBox(element);
          if (textBox != null)
          {
            // Bindings inside the menu resolve against the text box through this DataContext; only
            // elements where GetTextBox finds a text part get a menu.
            cm.DataContext = textBox;
            textBox.ContextMenu = cm;
          }
        }
      }
      else
      {
        // Turning the menu off clears ContextMenu on the text box that got it.
        TextBox textBox = GetTextBox(element);
        if (textBox != null)
        {
          textBox.SetValue(FrameworkElement.ContextMenuProperty, null);
        }
      }
    }

    public static void SetAttachEditContextMenu(UIElement element, bool value)
    {
      element.SetValue(AttachEditContextMenuProperty, value);
    }
    [AttachedPropertyBrowsableForType(typeof(Control))]
    public static bool GetAttachEditContextMenu(UIElement element)
    {
      return (bool)element.GetValue(AttachEditContextMenuProperty);
    }

    #endregion

    #region highlight on focus

    /// <summary>
    /// Same update-or-create pattern; an existing highlight adorner only has Visible changed.
    /// </summary>
    private static void OnHighlightOnFocusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      if (DesignerProperties.GetIsInDesignMode(d))
      {
        return;
      }
      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AttachedPropertyChanged, "HighlightOnFocus for \"{0}\"", TraceHelpers.GetElementName(d));

      FrameworkElement element = d as FrameworkElement;
      if (element != null)
      {
        bool value = (bool)e.NewValue;
        GenericAdorner adorner = GetAdorner(d, _highlightOnFocusAdorners) as GenericAdorner;
        if (adorner != null)
        {
          adorner.Visible = value;
        }
        else
        {
          if (element.IsLoaded)
          {
            Current.OnHighlightOnFocusLoaded(element, new RoutedEventArgs());
            element.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(Current.OnHighlightOnFocusLoaded));
          }
          else
          {
            element.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(Current.OnHighlightOnFocusLoaded));
          }
        }
      }
    }
    /// <summary>
    /// Builds a GenericAdorner holding a Control with the "HighlightOnFocusTemplates" template,
    /// sized to the element's rendered size, placed inside the element at its left edge, vertically
    /// centred with no margin, then switched to auto sizing.
    /// </summary>
    private void OnHighlightOnFocusLoaded(object sender, RoutedEventArgs e)
    {
      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AdornerCreated, "HighlightOnFocus for \"{0}\"", TraceHelpers.GetElementName(sender));

      UIElement element = sender as UIElement;

      Uri dictionaryUri = new Uri("/Thinktecture.UIAnnotations;component/Templates.xaml", UriKind.Relative);
      ResourceDictionary templates = Application.LoadComponent(dictionaryUri) as ResourceDictionary;

      ControlTemplate t = templates["HighlightOnFocusTemplates"] as ControlTemplate;
      Control c = new Control();
      c.Template = t;
      // RenderSize is the size from the layout pass before Loaded; these values set the starting
      // size of the overlay.
      c.Height = element.RenderSize.Height;
      c.Width = element.RenderSize.Width;

      GenericAdorner carrier = new GenericAdorner(
        element,
        c,
        GetHighlightOnFocus(element),
        AdornerVerticalAlignment.Center,
        AdornerHorizontalAlignment.Left,
        AdornerPlacement.VerticalInnerHorizontalInner,
        new Thickness(0, 0, 0, 0), true);
      carrier.SetAutoSizing();

      AdornerLayer layer = AdornerLayer.GetAdornerLayer(element);
      layer.Add(carrier);
      _highlightOnFocusAdorners.Add(new WeakReference(element), carrier);

      element.AddHandler(FrameworkElement.UnloadedEvent, new RoutedEventHandler(Current.OnElementUnloaded));
    }
    public static void SetHighlightOnFocus(UIElement element, bool value)
    {
      element.SetValue(HighlightOnFocusProperty, value);
    }
    [AttachedPropertyBrowsableForType(typeof(Control))]
    public static bool GetHighlightOnFocus(UIElement element)
    {
      return (bool)element.GetValue(HighlightOnFocusProperty);
    }

    #endregion

    #region show description display control

    /// <summary>
    /// Only a Window or UserControl acts as container. A non-null display control hooks the
    /// container's descendants on load; null detaches the focus handlers of every tracked control,
    /// clears the list and removes the container's Loaded handler.
    /// </summary>
    private static void OnDescriptionDisplayControlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      if (DesignerProperties.GetIsInDesignMode(d))
      {
        return;
      }
      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AttachedPropertyChanged, "DescriptionDisplayControl for \"{0}\"", TraceHelpers.GetElementName(d));

      ContentControl control = d as ContentControl;
      if (control != null)
      {
        if (control is Window
          || control is UserControl)
        {
          FrameworkElement descriptionDisplay = e.NewValue as FrameworkElement;
          if (descriptionDisplay != null)
          {
            if (control.IsLoaded)
            {
              Current.OnShowDescriptionWindowLoaded(d, new RoutedEventArgs());
              control.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(Current.OnShowDescriptionWindowLoaded));
            }
            else
            {
              control.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(Current.OnShowDescriptionWindowLoaded));
            }
          }
          else
          {
            //remove all event handler
            foreach (WeakReference target in Current._showDescriptionControls)
            {
              if (target.IsAlive)
              {
                TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_RemoveDescriptionFocusHandler, "Remove focus handler for element \"{0}\"", TraceHelpers.GetElementName(d));

                Control c = target.Target as Control;
                // The removed delegates are built on Current, matching those added in
                // AddFocusHandlerToChilds as long as the same instance is still current.
                c.RemoveHandler(Control.GotFocusEvent, new RoutedEventHandler(Current.OnShowDescriptionGotFocus));
                c.RemoveHandler(Control.LostFocusEvent, new RoutedEventHandler(Current.OnShowDescriptionLostFocus));
              }
            }

            Current._showDescriptionControls.Clear();
            control.RemoveHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(Current.OnShowDescriptionWindowLoaded));
          }
        }
      }
    }
    /// <summary>
    /// Detaches the focus handlers of a control that unloads, then calls DisposeCurrent, which
    /// keeps the instance alive while _showDescriptionControls still lists controls.
    /// </summary>
    private void OnShowDescriptionControlsUnloaded(object sender, RoutedEventArgs e)
    {
      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_RemoveDescriptionFocusHandler, "Remove focus handler for element \"{0}\"", TraceHelpers.GetElementName(sender));

      Control control = sender as Control;
      control.RemoveHandler(FrameworkElement.GotFocusEvent, new RoutedEventHandler(Current.OnShowDescriptionGotFocus));
      control.RemoveHandler(FrameworkElement.LostFocusEvent, new RoutedEventHandler(Current.OnShowDescriptionLostFocus));

      DisposeCurrent();
    }

    /// <summary>
    /// Records the container whose DescriptionDisplayControl and DescriptionDefaultText the focus
    /// handlers read, then hooks its descendants. The field holds one container, so the last
    /// container to load serves every hooked control.
    /// </summary>
    private void OnShowDescriptionWindowLoaded(object sender, RoutedEventArgs e)
    {
      ContentControl element = sender as ContentControl;
      if (element != null)
      {
        TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_ShowDescription, "Show descriptions for elements in container \"{0}\"", TraceHelpers.GetElementName(element));

        _showDescriptionTarget = element;

        AddFocusHandlerToChilds(element);
      }
      else
      {
        TraceHelpers.TraceWarning(_traceSource, TraceId.Annotations_ShowDescription, "Can't determine container from element \"{0}\"", TraceHelpers.GetElementName(sender));
      }
    }

    /// <summary>
    /// Weak references to every control hooked for descriptions; cleared only when
    /// DescriptionDisplayControl is set to null, and a non-empty list keeps Current alive in
    /// DisposeCurrent.
    /// </summary>
    private List<WeakReference> _showDescriptionControls = new List<WeakReference>();
    /// <summary>
    /// Walks the visual tree depth first and hooks each focusable Control that is neither a Label
    /// nor an ICommandSource, such as a button or menu item. Only controls present when the walk
    /// runs are hooked.
    /// </summary>
    public void AddFocusHandlerToChilds(DependencyObject parent)
    {
      if (parent != null)
      {
        for (Int32 i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
          DependencyObject child = VisualTreeHelper.GetChild(parent, i);
          Control actual = child as Control;
          if (actual != null
            && !(child is Label)
            && actual.Focusable
            && !(actual is ICommandSource))
          {
            TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AddDescriptionFocusHandler, "Add handler for \"{0}\"", TraceHelpers.GetElementName(actual));

            _showDescriptionControls.Add(new WeakReference(actual));
            actual.AddHandler(FrameworkElement.GotFocusEvent, new RoutedEventHandler(Current.OnShowDescriptionGotFocus));
            actual.AddHandler(FrameworkElement.LostFocusEvent, new RoutedEventHandler(Current.OnShowDescriptionLostFocus));
            // When a hooked control unloads, its focus handlers are removed; the shared instance
            // stays while this list tracks controls.
            actual.AddHandler(FrameworkElement.UnloadedEvent, new RoutedEventHandler(Current.OnShowDescriptionControlsUnloaded));
          }

          if (child != null)
          {
            // Recursion continues into hooked controls too, so template parts inside them, such as
            // a ComboBox's editable text box, are hooked as well; ShowDescription maps those back
            // to their templated parent.
            this.AddFocusHandlerToChilds(child);
          }
        }
      }
    }

    /// <summary>
    /// Looks up the display control on the recorded container and fills it from the focused
    /// control's bindings; a display control that is not a ContentControl is ignored.
    /// </summary>
    private void OnShowDescriptionGotFocus(object sender, RoutedEventArgs e)
    {
      FrameworkElement element = sender as FrameworkElement;
      if (element != null)
      {
        ContentControl label = GetDescriptionDisplayControl(_showDescriptionTarget) as ContentControl;
        if (label != null)
        {
          ShowDescription(element, label);
        }
      }
    }
    /// <summary>
    /// Restores the container's DescriptionDefaultText in the display control whenever a hooked
    /// control loses focus.
    /// </summary>
    private void OnShowDescriptionLostFocus(object sender, RoutedEventArgs e)
    {
      if (_showDescriptionTarget != null)
      {
        ContentControl label = GetDescriptionDisplayControl(_showDescriptionTarget) as ContentControl;
        if (label != null)
        {
          label.Content = GetDescriptionDefaultText(_showDescriptionTarget);
        }
      }
    }
    /// <summary>
    /// Scans the public static DependencyProperty fields of the element's type and its base types,
    /// and for each bound property writes the Display attribute's Description of the source
    /// property into the label. Example: a TextBox whose Text binds to a property marked with a
    /// Display Description of "Family name" shows "Family name". When several bound properties have
    /// descriptions the last one scanned wins; when none has one the label keeps its previous
    /// content.
    /// </summary>
    private void ShowDescription(FrameworkElement element, ContentControl label)
    {
      //get "real" element in case of composite controls like combobox
      if (element.TemplatedParent != null)
      {
        element = element.TemplatedParent as FrameworkElement;
      }

      FieldInfo[] infos = element.GetType().GetFields(BindingFlags.FlattenHierarchy | BindingFlags.Static | BindingFlags.Public | BindingFlags.GetProperty);
      foreach (FieldInfo fieldInfo in infos)
      {
        if (fieldInfo.FieldType == typeof(DependencyProperty))
        {
          DependencyProperty dependencyProperty = (DependencyProperty)fieldInfo.GetValue(null);
          if (BindingOperations.IsDataBound(element, dependencyProperty))
          {
            BindingExpression expression = BindingOperations.GetBindingExpression(element, dependencyProperty);
            // DataItem is the object the binding resolves against. GetRealBindingSource derives
            // the object and property name that the attribute is read from. A MultiBinding or
            // PriorityBinding has no BindingExpression and is skipped.
            object source = expression != null ? expression.DataItem : null;
            if (source != null)
            {
              string propertyName;
              source = BindingHelpers.GetRealBindingSource(expression, source, out propertyName);
              string description = AnnotationReader.GetAttributeValue<DisplayAttribute, string>(source.GetType(), propertyName, "Description");
              if (!String.IsNullOrEmpty(description))
              {
                TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_ShowDescription, "Show description for \"{0}\"", TraceHelpers.GetElementName(element));
                label.Content = description;
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// The setter and getter take UIElement, while the change callback only reacts on a Window or
    /// UserControl.
    /// </summary>
    public static void SetDescriptionDisplayControl(UIElement element, FrameworkElement value)
    {
      element.SetValue(DescriptionDisplayControlProperty, value);
    }
    [AttachedPropertyBrowsableForType(typeof(ContentControl))]
    public static FrameworkElement GetDescriptionDisplayControl(UIElement element)
    {
      return (FrameworkElement)element.GetValue(DescriptionDisplayControlProperty);
    }

    #endregion

    #region edit tracker

    /// <summary>
    /// Same update-or-create pattern as the element tracker; an existing edit-tracker adorner gets
    /// ShowTracker toggled.
    /// </summary>
    private static void OnShowEditTrackerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      if (DesignerProperties.GetIsInDesignMode(d))
      {
        return;
      }
      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AttachedPropertyChanged, "ShowEditTracker for \"{0}\"", TraceHelpers.GetElementName(d));

      FrameworkElement element = d as FrameworkElement;
      if (element != null)
      {
        bool value = (bool)e.NewValue;
        EditTrackerAdorner adorner = GetAdorner(d, _editTrackerAdorners) as EditTrackerAdorner;

        if (adorner != null)
        {
          adorner.ShowTracker = value;
        }
        else
        {
          if (element.IsLoaded)
          {
            Current.OnShowEditTrackerLoaded(element, new RoutedEventArgs());
            element.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(Current.OnShowEditTrackerLoaded));
          }
          else
          {
            element.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(Current.OnShowEditTrackerLoaded));
          }
        }
      }
    }
    private void OnShowEditTrackerLoaded(object sender, RoutedEventArgs e)
    {
      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AdornerCreated, "ShowEditTracker for \"{0}\"", TraceHelpers.GetElementName(sender));

      UIElement element = sender as UIElement;
      bool showTracker = GetShowEditTracker(element);
      // Uses TrackerImageAlignment, the same property the element tracker reads, at creation time
      // only.
      ExtensionImageAlignment alignment = GetTrackerImageAlignment(element);

      EditTrackerAdorner carrier = new EditTrackerAdorner(element, showTracker, alignment);
      AdornerLayer layer = AdornerLayer.GetAdornerLayer(element);
      layer.Add(carrier);
      _editTrackerAdorners.Add(new WeakReference(element), carrier);

      element.AddHandler(FrameworkElement.UnloadedEvent, new RoutedEventHandler(Current.OnElementUnloaded));
    }
    public static void SetShowEditTracker(UIElement element, bool value)
    {
      element.SetValue(ShowEditTrackerProperty, value);
    }
    [AttachedPropertyBrowsableForType(typeof(Control))]
    public static bool GetShowEditTracker(UIElement element)
    {
      return (bool)element.GetValue(ShowEditTrackerProperty);
    }

    #endregion

    #region description default text

    /// <summary>
    /// Only traces the change; the new text appears the next time a hooked control loses focus.
    /// </summary>
    private static void OnDescriptionDefaultTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AttachedPropertyChanged, "DescriptionDefaultText for \"{0}\"", TraceHelpers.GetElementName(d));
    }
    public static void SetDescriptionDefaultText(UIElement element, string value)
    {
      element.SetValue(DescriptionDefaultTextProperty, value);
    }
    [AttachedPropertyBrowsableForType(typeof(Control))]
    public static string GetDescriptionDefaultText(UIElement element)
    {
      return (string)element.GetValue(DescriptionDefaultTextProperty);
    }

    #endregion

    #region apply data annotations

    /// <summary>
    /// Only true acts: annotations are applied once, at once if loaded or else on Loaded, where the
    /// handler stays subscribed and runs again on each reload. Setting false does not undo settings
    /// already applied.
    /// </summary>
    private static void OnApplyDataAnnotationsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      if (DesignerProperties.GetIsInDesignMode(d))
      {
        return;
      }
      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_AttachedPropertyChanged, "ApplyDataAnnotations for \"{0}\"", TraceHelpers.GetElementName(d));

      FrameworkElement element = d as FrameworkElement;

      if (element != null)
      {
        bool value = (bool)e.NewValue;

        if (value)
        {
          if (element.IsLoaded)
          {
            Current.OnApplyDataAnnotationsLoaded(element, new RoutedEventArgs());
          }
          else
          {
            element.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(Current.OnApplyDataAnnotationsLoaded));
          }
        }
      }
    }
    /// <summary>
    /// Applies annotations to the container's current visual tree immediately, whatever its loaded
    /// state, without setting the attached property.
    /// </summary>
    public static void ApplyDataAnnotationsToContainer(DependencyObject container)
    {
      Current.OnApplyDataAnnotationsLoaded(container, new RoutedEventArgs());
    }
    private void OnApplyDataAnnotationsLoaded(object sender, RoutedEventArgs e)
    {
      ApplyDataAnnotations((DependencyObject)sender);

      TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_ApplyDataAnnotations, "Apply annotations for \"{0}\"", TraceHelpers.GetElementName(sender));
    }
    /// <summary>
    /// Walks the visual tree depth first and applies annotations to each focusable Control that is
    /// not a Label or ICommandSource.
    /// </summary>
    private void ApplyDataAnnotations(DependencyObject parent)
    {
      if (parent != null)
      {
        for (Int32 i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
          DependencyObject child = VisualTreeHelper.GetChild(parent, i);
          if (child is ContentPresenter)
          {
            // A ContentPresenter is replaced by its content when that content is a
            // DependencyObject; the walk then continues inside the content, and content that is
            // not a DependencyObject ends this branch.
            child = ((ContentPresenter)child).Content as DependencyObject;
          }

          Control actual = child as Control;
          if (actual != null
            && !(child is Label)
            && actual.Focusable
            && !typeof(Panel).IsAssignableFrom(actual.GetType())
            && !(actual is ICommandSource))
          {
            ApplyDataAnnotationsForElement(actual);
          }

          if (child != null)
          {
            ApplyDataAnnotations(child);
          }
        }
      }
    }
    /// <summary>
    /// Entry point for applying annotations to a single element through the shared instance.
    /// </summary>
    internal static void ApplyDataAnnotation(FrameworkElement element)
    {
      Current.ApplyDataAnnotationsForElement(element);
    }
    /// <summary>
    /// Uses the same reflection scan as ShowDescription and, for each bound property with a binding
    /// path, maps attributes on the resolved source property onto the element. Each bound property
    /// is handled in turn, so later matches can overwrite earlier settings such as the cue banner.
    /// </summary>
    internal void ApplyDataAnnotationsForElement(FrameworkElement element)
    {
      //get "real" element in case of composite controls like combobox
      if (element.TemplatedParent != null)
      {
        element = element.TemplatedParent as FrameworkElement;
      }

      FieldInfo[] infos = element.GetType().GetFields(BindingFlags.FlattenHierarchy | BindingFlags.Static | BindingFlags.Public | BindingFlags.GetProperty);
      foreach (FieldInfo fieldInfo in infos)
      {
        if (fieldInfo.FieldType == typeof(DependencyProperty))
        {
          DependencyProperty dependencyProperty = (DependencyProperty)fieldInfo.GetValue(null);
          if (BindingOperations.IsDataBound(element, dependencyProperty))
          {
            BindingExpression expression = BindingOperations.GetBindingExpression(element, dependencyProperty);
            object source = expression != null ? expression.DataItem : null;
            if (source != null
              && expression != null
              && expression.ParentBinding != null
              && expression.ParentBinding.Path != null
              && expression.ParentBinding.Path.Path != null)
            {
              string propertyName;
              // After this call, source is the object that declares propertyName, and attribute
              // lookups below use its type.
              source = BindingHelpers.GetRealBindingSource(expression, source, out propertyName);

              #region EditableAttribute - AllowEdit

              // Only an Editable attribute with AllowEdit false changes anything; true or no
              // attribute leaves IsEnabled as it is, so the element is never re-enabled here.
              bool? isEditable = AnnotationReader.GetAttributeValue<EditableAttribute, bool?>(source.GetType(), propertyName, "AllowEdit");
              if (isEditable.HasValue
                && !isEditable.Value)
              {
                TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_ApplyDataAnnotation, "EditableAttribute -> element.IsEnabled for \"{0}\"", TraceHelpers.GetElementName(element));
                element.IsEnabled = false;
              }

              #endregion

              #region RequiredAttribute

              bool hasRequiredAttribute = AnnotationReader.GetAttributeExists<RequiredAttribute>(source.GetType(), propertyName);
              if (hasRequiredAttribute)
              {
                TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_ApplyDataAnnotation, "RequiredAttribute -> IsRequired for \"{0}\"", TraceHelpers.GetElementName(element));
                // Setting the attached property runs OnIsRequiredChanged, which creates or updates
                // the required adorner through the usual pattern.
                SetIsRequired(element, true);
              }

              #endregion

              #region StringLengthAttribute - MaximumLength

              // The maximum length is applied only where GetTextBox finds a text part: a TextBox,
              // or the editor of a ComboBox or DatePicker.
              int? maximumLength = AnnotationReader.GetAttributeValue<StringLengthAttribute, int?>(source.GetType(), propertyName, "MaximumLength");
              if (maximumLength.HasValue)
              {
                TextBox textBox = GetTextBox(element);
                if (textBox != null)
                {
                  TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_ApplyDataAnnotation, "StringLengthAttribute -> element.MaxLength for \"{0}\"", TraceHelpers.GetElementName(element));
                  textBox.MaxLength = maximumLength.Value;
                }
              }

              #endregion

              #region DisplayFormatAttribute - DataFormatString

              string formatString = AnnotationReader.GetAttributeValue<DisplayFormatAttribute, string>(source.GetType(), propertyName, "DataFormatString");
              if (!string.IsNullOrEmpty(formatString))
              {
                TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_ApplyDataAnnotation, "DisplayFormatAttribute -> Binding.StringFormat for \"{0}\"", TraceHelpers.GetElementName(element));
                // ChangeBinding receives a lambda that sets StringFormat to the attribute's format
                // string for this dependency property's binding.
                BindingHelpers.ChangeBinding(element, dependencyProperty, b => { b.StringFormat = formatString; });
              }

              #endregion

              #region DisplayFormatAttribute - NullDisplayText

              string nullDisplayText = AnnotationReader.GetAttributeValue<DisplayFormatAttribute, string>(source.GetType(), propertyName, "NullDisplayText");
              if (!string.IsNullOrEmpty(nullDisplayText))
              {
                TraceHelpers.TraceInformation(_traceSource, TraceId.Annotations_ApplyDataAnnotation, "DisplayFormatAttribute -> CueBanner for \"{0}\"", TraceHelpers.GetElementName(element));
                // Setting CueBanner runs OnCueBannerChanged, so the null display text shows
                // through the cue-banner adorner.
                SetCueBanner(element, nullDisplayText);
              }

              #endregion
            }
          }
        }
      }
    }

    public static void SetApplyDataAnnotations(UIElement element, bool value)
    {
      element.SetValue(ApplyDataAnnotationsProperty, value);
    }
    [AttachedPropertyBrowsableForType(typeof(Control))]
    public static bool GetApplyDataAnnotations(UIElement element)
    {
      return (bool)element.GetValue(ApplyDataAnnotationsProperty);
    }

    #endregion

    #endregion

    #region fields

    /// <summary>
    /// Backing field for Current; null until first use and reset to null by DisposeCurrent.
    /// </summary>
    private static Annotations _current;
    /// <summary>
    /// Receives every trace message written through TraceHelpers in this class.
    /// </summary>
    private static TraceSource _traceSource;
    private static Dictionary<WeakReference, CueBannerAdorner> _cueBannerAdorners;
    private static Dictionary<WeakReference, RequiredFieldAdorner> _requiredAdorners;
    private static Dictionary<WeakReference, ElementTrackerAdorner> _elementTrackerAdorners;
    private static Dictionary<WeakReference, GenericAdorner> _toolbarAdorners;
    private static Dictionary<WeakReference, SmartTagAdorner> _smartTagAdorners;
    private static Dictionary<WeakReference, GenericAdorner> _highlightOnFocusAdorners;
    private static Dictionary<WeakReference, EditTrackerAdorner> _editTrackerAdorners;

    #endregion

    /// <summary>
    /// Parameterless constructor used by Current to create the shared instance.
    /// </summary>
    public Annotations()
      : base()
    {

    }
    /// <summary>
    /// Container recorded by OnShowDescriptionWindowLoaded; null until one loads, and replaced by
    /// each later container load.
    /// </summary>
    private ContentControl _showDescriptionTarget;
  }
}
