/*
 * Builds one collapsible group per country from servers already grouped by country name. The
 * constructor derives a flag image from the group key, makes one ExpanderItem per server sharing
 * that flag, and stacks the items as the group's content. Each item's click is relayed through
 * SelectServerClick. A listener then calls OnServer with the item's Uid to mark the group and that
 * item active, or OffServer to clear them; both need Content to be the StackPanel the constructor
 * set.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VelvaRix.App.Models;

namespace VelvaRix.App.CustomControls;

public class ccExpander : Expander
{

    public static readonly DependencyProperty HeaderExpanderProperty =
            DependencyProperty.Register(nameof(HeaderExpander), typeof(ccHeaderExpander),
                     typeof(ccExpander), new PropertyMetadata(null));

    public ccHeaderExpander HeaderExpander
    {
        set => SetValue(HeaderExpanderProperty, value);
        get => (ccHeaderExpander)GetValue(HeaderExpanderProperty);
    }

    

    public static readonly DependencyProperty IsOnProperty =
        DependencyProperty.Register(nameof(IsOn), typeof(bool),
                 typeof(ccExpander), new PropertyMetadata(false));


    public bool IsOn
    {
        get { return (bool)GetValue(IsOnProperty); }
        set { SetValue(IsOnProperty, value); }
    }


    /// <summary>
    /// Reads an image from the embedded resource stream with the given name; any exception yields
    /// null.
    /// </summary>
    private ImageSource GetImageSourceFromPackUri(string country)
    {
        try
        {
            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.StreamSource = Application.ResourceAssembly.GetManifestResourceStream(country);
            // OnLoad makes EndInit read the whole stream, so the bitmap no longer needs the stream
            // afterwards.
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.EndInit();
            return bitmapImage;
        }
        catch (Exception ex)
        {
            return null;
        }
    }


    static ccExpander()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ccExpander), new FrameworkPropertyMetadata(typeof(ccExpander)));
    }


    public event RoutedEventHandler SelectServerClick;

    /// <summary>
    /// HeaderExpander and Content are assigned only at the end, so any exception leaves both unset
    /// and is only written to the console.
    /// </summary>
    public ccExpander(IGrouping<string,FreeServer> servers)
    {

        try
        {

            var country = FormatCountryName(servers.Key);
            // The all-caps key "USA" comes out of FormatCountryName as "Usa", and its flag file
            // uses the full name instead.
            if (country == "Usa")
            {
                country = "United-States-of-America";
            }
            // Example: the key "united kingdom" becomes "United-Kingdom", giving
            // flag-of-United-Kingdom.png.
            var header = new ccHeaderExpander
            {
                IsChecked = false
        };
            // A country with no flag keeps its group and servers, shown without the flag.
            try { header.CountryImage = new BitmapImage(new Uri($"pack://application:,,,/Resources/countries/flag-of-{country}.png")); }
            catch (System.IO.IOException) { }

            // The header text keeps the raw key; the formatted name is used only for the image
            // path.
            Header = servers.Key;
            var stackPanel = new StackPanel();
            foreach (var item in servers)
            {

                var expanderItem = new ExpanderItem();
                expanderItem.Click += Item_Click;
                expanderItem.City = item.ServerName;
                expanderItem.Country = servers.Key;
                // Tag points back to the owning group, so a click handler can reach it from the
                // sender.
                expanderItem.Tag = this;
                expanderItem.Server = item;
                expanderItem.Icon = header.CountryImage;
                // A new GUID-based Uid gives each item the identity that OnServer matches on; it
                // changes every time a group is built.
                expanderItem.Uid = "ex_" + Guid.NewGuid().ToString();
                stackPanel.Children.Add(expanderItem);
            }

            HeaderExpander = header;
            Content = stackPanel;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error in ccExpander for {servers.Key}: {ex}");
        }
    }

    public ccExpander()
    {
    }

    /// <summary>
    /// Passes the clicked ExpanderItem through as sender, not this group.
    /// </summary>
    private void Item_Click(object sender, RoutedEventArgs e)
    {
        SelectServerClick?.Invoke(sender, e);
    }

    /// <summary>
    /// Lowercases each space-separated word, title-cases it in the current culture and joins the
    /// words with hyphens, e.g. "SOUTH korea" becomes "South-Korea"; a double space gives an empty
    /// word and so "--".
    /// </summary>
    string FormatCountryName(string countryName)
    {
        string[] words = countryName.Split(' ');
        // Convert each word to title case and join them with '-'
        for (int i = 0; i < words.Length; i++)
        {
            words[i] = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(words[i].ToLower());
        }

        return string.Join("-", words);
    }

    /// <summary>
    /// The uid must belong to an item in this group; items is a lazy query, so each call below
    /// scans the children again.
    /// </summary>
    public void OnServer(string uid)
    {
        IsOn = true;
        var items = (this.Content as StackPanel).Children.OfType<ExpanderItem>();
        // Clearing first keeps at most one item on in the group; if uid names the item already on,
        // it is cleared and then set again.
        if (items.Any(a => a.IsOn))
        {
            items.FirstOrDefault(a => a.IsOn).IsOn = false;
        }
        items.FirstOrDefault(a => a.Uid == uid).IsOn = true;

    }

    /// <summary>
    /// Expects an item to be on, as left by OnServer.
    /// </summary>
    public void OffServer()
    {
        IsOn = false;
        (this.Content as StackPanel).Children.OfType<ExpanderItem>().FirstOrDefault(a => a.IsOn).IsOn = false;
    }


}


/// <summary>
/// A radio button for one server, holding the server model, display text, the group's flag and an
/// IsOn flag that ccExpander sets apart from IsChecked.
/// </summary>
public class ExpanderItem : RadioButton
{
    public static readonly DependencyProperty CountryProperty =
        DependencyProperty.Register(nameof(Country), typeof(string),
            typeof(ExpanderItem), new PropertyMetadata(null));

    public string Country
    {
        get { return (string)GetValue(CountryProperty); }
        set { SetValue(CountryProperty, value); }
    }


    public static readonly DependencyProperty CityProperty =
        DependencyProperty.Register(nameof(City), typeof(string),
            typeof(ExpanderItem), new PropertyMetadata(null));

    public string City
    {
        get { return (string)GetValue(CityProperty); }
        set { SetValue(CityProperty, value); }
    }

    public static readonly DependencyProperty IsOnProperty =
        DependencyProperty.Register(nameof(IsOn), typeof(bool),
            typeof(ExpanderItem), new PropertyMetadata(false));

    public bool IsOn
    {
        get { return (bool)GetValue(IsOnProperty); }
        set { SetValue(IsOnProperty, value); }
    }

    /// <summary>
    /// A plain property rather than a dependency property, so it can't be a binding target and
    /// raises no change notification.
    /// </summary>
    public FreeServer Server { get; set; }


    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(ImageSource),
             typeof(ExpanderItem), new PropertyMetadata(null));

    public ImageSource Icon
    {
        get { return (ImageSource)GetValue(IconProperty); }
        set { SetValue(IconProperty, value); }
    }



    static ExpanderItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ExpanderItem), new FrameworkPropertyMetadata(typeof(ExpanderItem)));
    }
}
