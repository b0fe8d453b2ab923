/*
 * Builds the locations page and handles what follows from picking a location or refreshing
 * location data. The left column lists every profile with an icon, name, optional description,
 * latency and a selection mark, above settings, refresh and latency buttons. The right column
 * holds the destination header with connect and disconnect controls, a map with World and Europe
 * toggles, and a feedback panel. Picks from the list or the map both go to Select, which saves the
 * choice first, then syncs the marks, header, map and list. If a session is live, Select queues a
 * reconnect that ApplyPendingLocation performs through ToggleConnection. The subscription and
 * catalog refreshes run only when no conflicting work is underway.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using CymeTo.Platform;
using CymeTo.Core; using Button=System.Windows.Controls.Button; using TextBox=System.Windows.Controls.TextBox; using CheckBox=System.Windows.Controls.CheckBox; using Image=System.Windows.Controls.Image; using ComboBox=System.Windows.Controls.ComboBox; using Binding=System.Windows.Data.Binding;

namespace CymeTo.Windows;

public sealed partial class MainWindow:Window
{
/// <summary>
/// The root has two columns: a fixed 292 px left panel for the list and actions, and a star column
/// that takes the rest for the header and map.
/// </summary>
Grid Locations() { Grid root=new() { Margin=new(20) }; root.ColumnDefinitions.Add(new() { Width=new(292) }); root.ColumnDefinitions.Add(new());
 Grid left=new() { Margin=new(0,0,20,0) }; left.RowDefinitions.Add(new() { Height=GridLength.Auto }); left.RowDefinitions.Add(new()); left.RowDefinitions.Add(new() { Height=GridLength.Auto });
 // selectionMarks is cleared before the rows are built so it holds only this build's markers,
 // because Select rewrites the text of every entry in it.
 StackPanel leftHeader=new() { Margin=new(14,8,0,16) }; leftHeader.Children.Add(Text("CymeTo VPN",20,FontWeights.SemiBold)); int destinationCount=LocationPresentation.DestinationCount(profiles); TextBlock locationCount=Text(T($"Локации · {destinationCount}",$"Locations · {destinationCount}"),13); locationCount.Margin=new(0,24,0,0); leftHeader.Children.Add(locationCount); Row(left,leftHeader); locationList=new() { BorderThickness=new(0),Background=Brushes.Transparent,HorizontalContentAlignment=HorizontalAlignment.Stretch}; AutomationProperties.SetName(locationList,T("Локации","Locations")); ScrollViewer.SetHorizontalScrollBarVisibility(locationList,ScrollBarVisibility.Disabled); selectionMarks.Clear();
 foreach(Profile item in profiles){ Grid row=new() { Margin=new(8,6,8,6)}; row.ColumnDefinitions.Add(new() { Width=new(32)}); row.ColumnDefinitions.Add(new()); row.ColumnDefinitions.Add(new() { Width=GridLength.Auto}); row.ColumnDefinitions.Add(new() { Width=GridLength.Auto}); StackPanel panel=new();
  // A flag image is used only for a profile that is not automatic, not a mobile bypass, and has a
  // PNG named by its lowercased country code, for example country "DE" gives Assets/flags/de.png.
  // Otherwise the row shows the profile's icon text, in SymbolFont when WindowsSymbol maps it and
  // in Segoe UI Emoji when it returns null.
  string flagPath=Path.Combine(AppContext.BaseDirectory,"Assets","flags",item.Country.ToLowerInvariant()+".png"); if(item.Automatic||LocationLatency.IsMobileBypass(item)||!File.Exists(flagPath)){string icon=LocationPresentation.Icon(item); string? symbol=LocationPresentation.WindowsSymbol(icon); row.Children.Add(new TextBlock{Text=symbol??icon,FontFamily=symbol is null?new("Segoe UI Emoji"):SymbolFont,FontSize=20,Width=22,TextAlignment=TextAlignment.Center,HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Center});}else{row.Children.Add(new Image{Source=new System.Windows.Media.Imaging.BitmapImage(new Uri(flagPath)),Width=22,Height=16,HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Center});} TextBlock name=Text(LocationName(item),16,FontWeights.SemiBold); name.TextWrapping=TextWrapping.NoWrap; name.TextTrimming=TextTrimming.CharacterEllipsis; panel.Children.Add(name);
   // The second line of each row is built only when the state is not compact, so compact rows show
   // the name alone.
   if(!state.Value.Compact){TextBlock elementDescription=Text(geography.Description(item,AppLanguage),14); elementDescription.TextWrapping=TextWrapping.NoWrap; elementDescription.TextTrimming=TextTrimming.CharacterEllipsis; elementDescription.Margin=new(0,4,0,0); panel.Children.Add(elementDescription);}
   // A latency label is created only for profiles with a latency target, and is stored in
   // latencyLabels by profile id so later measurements can update it. A value already in latencies
   // is shown straight away. The marker gets the check glyph only when the row's id equals the
   // selected profile's id.
   Grid.SetColumn(panel,1); row.Children.Add(panel); if(LocationLatency.Target(item).HasValue){TextBlock latency=Text("",13); latency.Margin=new(8,0,0,0); latency.ToolTip=T("Задержка до сервера. Не проверка работы VPN.","Latency to the server. This does not verify the VPN."); latencyLabels[item.Id]=latency; Grid.SetColumn(latency,2); row.Children.Add(latency); if(latencies.TryGetValue(item.Id,out int? ms))SetLatency(latency,ms);} ListBoxItem listItem=new(){Content=row,Tag=item,Cursor=Cursors.Hand}; TextBlock marker=new() { Text=item.Id==selected?.Id ? "\uE73E": "", FontFamily=SymbolFont, FontSize=16, Width=24, VerticalAlignment=VerticalAlignment.Center, TextAlignment=TextAlignment.Right }; selectionMarks[item.Id]=marker; Grid.SetColumn(marker,3); row.Children.Add(marker);
  // The automation name joins the localized name and description so a screen reader gets both. The
  // list starts on the row whose profile equals selected.
  listItem.SetValue(Border.CornerRadiusProperty,new CornerRadius(6)); listItem.Padding=new(6); listItem.Margin=new(0,2,10,2); AutomationProperties.SetName(listItem,$"{geography.Name(item,AppLanguage)}, {geography.Description(item,AppLanguage)}");listItem.ToolTip=geography.Name(item,AppLanguage); locationList.Items.Add(listItem); if(item==selected)locationList.SelectedItem=listItem;
 }
 // Setting SelectedItem from Select raises this handler again, but Select returns at its id check
 // because selected already matches, so the two do not loop.
 locationList.SelectionChanged+=delegate{ if(locationList.SelectedItem is ListBoxItem item&&item.Tag is Profile profile)Select(profile); }; Row(left,locationList,1);
 UniformGrid actions=new() { Columns=3,Margin=new(0,16,0,0) };
 actions.Children.Add(IconButton("\uE713", T("Настройки","Settings"), OpenSettings));
 // The refresh button re-imports the stored subscription URL and is disabled while busy or when
 // the state is ephemeral.
 refreshButton=IconButton("\uE72C", T("Обновить подписку","Refresh subscription"), ()=>ImportAsync(state.Value.Url));refreshButton.IsEnabled=!busy&&!state.Ephemeral;actions.Children.Add(refreshButton);
 // The latency button toggles: while a measurement holds a pingCancellation it cancels that run,
 // otherwise it starts a new one.
 pingButton=IconButton("\uE9D9", T("Измерить задержку","Measure latency"), ()=>{ if(pingCancellation is not null){pingCancellation.Cancel();return;} MeasureLatencies(); });actions.Children.Add(pingButton);
 StackPanel footer=new();
 footer.Children.Add(actions);
 // pingStatus is a polite live region, so assistive technology announces status text changes
 // without interrupting.
 pingStatus=Text("",12); pingStatus.Margin=new(12,8,12,0); AutomationProperties.SetLiveSetting(pingStatus,AutomationLiveSetting.Polite); footer.Children.Add(pingStatus); Row(left,footer,2); Row(root,left);
 Grid right=new(); right.RowDefinitions.Add(new() { Height=GridLength.Auto }); right.RowDefinitions.Add(new()); right.RowDefinitions.Add(new() { Height=GridLength.Auto });
 Grid header=new() { MinHeight=96,Margin=new(0,8,0,16)}; header.ColumnDefinitions.Add(new()); header.ColumnDefinitions.Add(new() { Width=GridLength.Auto});
 // With no selection the destination and description start empty, and Select fills them in later.
 StackPanel destinationPanel=new() { VerticalAlignment=VerticalAlignment.Center};destination=Text(selected is null?"":LocationName(selected),30,FontWeights.SemiBold);destination.Margin=new(0,0,0,8);destinationPanel.Children.Add(destination);description=Text(selected is null?"":LocationDescription(selected),14);destinationPanel.Children.Add(description);destinationPanel.Margin=new(0,0,20,0);header.Children.Add(destinationPanel);
  connectButton=Button(T("Подключиться","Connect"),()=>ToggleConnection(false));connectButton.Width=60;connectButton.Height=60;connectButton.Padding=new(0);connectButton.SetValue(Border.CornerRadiusProperty,new CornerRadius(12));
  StackPanel actionRow=new() { Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center}; StackPanel connectionText=new() { MaxWidth=160,Margin=new(0,0,12,0),VerticalAlignment=VerticalAlignment.Center}; connectionLabel=Text("",14,FontWeights.SemiBold);connectionLabel.TextAlignment=TextAlignment.Right;connectionText.Children.Add(connectionLabel);connectionClock=Text("",14);connectionClock.TextAlignment=TextAlignment.Right;connectionClock.MinHeight=22;connectionClock.Margin=new(0,6,0,0);connectionText.Children.Add(connectionClock);actionRow.Children.Add(connectionText);actionRow.Children.Add(connectButton);disconnectButton=Button(T("Отключиться","Disconnect"),()=>Disconnect());disconnectButton.HorizontalAlignment=HorizontalAlignment.Stretch;disconnectButton.Margin=new(8,0,0,0);actionRow.Children.Add(disconnectButton); Grid.SetColumn(actionRow,1);header.Children.Add(actionRow);
  connectionProgress=new(){IsIndeterminate=true,Height=3,Width=100,HorizontalAlignment=HorizontalAlignment.Left,Visibility=Visibility.Collapsed,Margin=new(0,12,0,0)}; destinationPanel.Children.Add(connectionProgress);RenderConnection();Row(right,header);
 Grid mapGrid=new(); map=new(geography,profiles,AppLanguage){Selected=selected};
 // The clip is rebuilt on every size change so the map keeps 16 px rounded corners at any size.
 // Map picks go through the same Select path as list picks.
 mapGrid.SetResourceReference(Panel.BackgroundProperty,"ControlFillColorDefaultBrush"); mapGrid.SizeChanged+=delegate{mapGrid.Clip=new RectangleGeometry(new(mapGrid.RenderSize),16,16);};map.SetBinding(Control.ForegroundProperty,new Binding("Foreground") { Source=this});map.ProfileSelected+=Select;mapGrid.Children.Add(map);
 // The buttons only ask the map to change scope. ScopeChanged then sets both IsChecked values, so
 // exactly one toggle reads as checked, also when the scope changes from Select.
 StackPanel scope=new() { Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Top,Margin=new(12)}; ToggleButton world=new(){Content=T("Мир","World"),Padding=new(16,9,16,9), Cursor=Cursors.Hand}, europe=new(){Content=T("Европа","Europe"),Padding=new(16,9,16,9), Margin=new(8,0,0,0), Cursor=Cursors.Hand}; world.SetValue(Border.CornerRadiusProperty,new CornerRadius(18));europe.SetValue(Border.CornerRadiusProperty,new CornerRadius(18)); world.Click+=(_,_)=>map.SetScope(false, true); europe.Click+=(_,_)=>map.SetScope(true, true); map.ScopeChanged+=(bool isEurope)=>{world.IsChecked=!isEurope;europe.IsChecked=isEurope;}; scope.Children.Add(world);scope.Children.Add(europe);mapGrid.Children.Add(scope);
 Grid feedback=new();
 feedback.ColumnDefinitions.Add(new() { Width=new(1,GridUnitType.Star)}); feedback.ColumnDefinitions.Add(new() { Width=GridLength.Auto}); feedback.RowDefinitions.Add(new() { Height=GridLength.Auto}); feedback.RowDefinitions.Add(new() { Height=GridLength.Auto}); error.Margin=new(0,0,12,0);error.FontSize=14;error.VerticalAlignment=VerticalAlignment.Top;
 feedback.Children.Add(new ScrollViewer{Content=error,MaxHeight=100,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});WrapPanel feedbackActions=new() { Margin=new(0,12,0,0)}; requiredUpdateButton=Button(T("Обновить","Update"),()=>OpenSettingsSection(3)); requiredUpdateButton.Margin=new(0,0,8,0);requiredUpdateButton.Visibility=Visibility.Collapsed;feedbackActions.Children.Add(requiredUpdateButton);
 Button diagnose=Button(T("Диагностика","Diagnostics"),()=>OpenSettingsSection(2));diagnose.Margin=new(0,0,8,0);feedbackActions.Children.Add(diagnose);feedbackActions.Children.Add(Button(T("Поддержка","Support"),()=>OpenLink("https://t.me/example_support"))); Row(feedback,feedbackActions,row:1);Button dismissError=IconButton("\uE711",T("Закрыть уведомление","Dismiss notification"),ClearFeedback);dismissError.VerticalAlignment=VerticalAlignment.Top;Grid.SetColumn(dismissError,1);feedback.Children.Add(dismissError);
 // The DataTrigger collapses the feedback border whenever the error text is the empty string, so
 // the panel appears only while there is a message. Its background follows the window's.
 Border feedbackBorder=new() { Name="ConnectionFeedback",Child=feedback,Padding=new(16),Margin=new(12),VerticalAlignment=VerticalAlignment.Bottom,CornerRadius=new(8),BorderThickness=new(1)}; feedbackBorder.SetBinding(Border.BackgroundProperty,new Binding("Background") { Source=this});feedbackBorder.SetResourceReference(Border.BorderBrushProperty,"ControlStrongStrokeColorDefaultBrush");Style feedbackStyle=new(typeof(Border));DataTrigger noText=new(){Binding=new Binding("Text"){Source=error},Value=""};noText.Setters.Add(new Setter(UIElement.VisibilityProperty,Visibility.Collapsed));feedbackStyle.Triggers.Add(noText);feedbackBorder.Style=feedbackStyle;mapGrid.Children.Add(feedbackBorder);Row(right,mapGrid,1);Row(right,Footer(false),2);Row(root,right,col:1);
 // The starting scope is Europe only when a selected profile is European. Passing false here
 // differs from the true that the toggle clicks and Select pass.
 map.SetScope(selected is not null&&geography.IsEuropean(selected),false);
 return root;
}

void Select(Profile profile)
{
 // Returning on the same id also ends the re-entrant call raised when this method sets the list's
 // SelectedItem.
 if(selected?.Id==profile.Id)return;
 // sessionActive is captured before selected changes, so it reflects whether a session was live
 // or already switching when the user picked a new location. If saving the new SelectedId fails,
 // the list is put back on the stored selection and the method returns before any other visual
 // state changes, so the list, map and header never disagree with the stored selection.
 if(!Save(state.Value with { SelectedId=profile.Id })){if(locationList is not null)locationList.SelectedItem=locationList.Items.Cast<ListBoxItem>().FirstOrDefault(i=>i.Tag is Profile p&&p.Id==selected?.Id);return;}bool sessionActive=pendingLocationSwitch||(!disconnecting&&(connecting||connection.Phase=="Connected"));selected=profile;foreach(var mark in selectionMarks)mark.Value.Text=mark.Key==profile.Id?"\uE73E":"";if(destination is not null)destination.Text=LocationName(profile);if(description is not null)description.Text=LocationDescription(profile);
 // The map is switched to the new profile's region and redrawn so its highlight matches the list.
 if(map is not null){map.Selected=profile;map.SetScope(geography.IsEuropean(profile),true);map.InvalidateVisual();}
 // SelectedItem is assigned only when it differs, and the resulting SelectionChanged call returns
 // at the id check. RenderConnection then refreshes the connection controls for the new selection.
 if(locationList is not null){ListBoxItem? entry=locationList.Items.Cast<ListBoxItem>().FirstOrDefault(i=>i.Tag is Profile p&&p.Id==profile.Id);if(!ReferenceEquals(locationList.SelectedItem,entry))locationList.SelectedItem=entry;}RenderConnection();
 // ApplyPendingLocation is called without await, so Select returns before any reconnect finishes.
 // If that call is blocked by its guard, pendingLocationSwitch stays set for a later attempt.
 if(sessionActive){pendingLocationSwitch=true;ApplyPendingLocation();}
}
async Task ApplyPendingLocation()
{
 // Each blocking condition returns before the flag is cleared, so a queued switch survives until a
 // later call finds the window idle. Clearing it before any await means a second call cannot start
 // another toggle for the same request.
 if(!pendingLocationSwitch||busy||preparingConnection||disconnecting||closeRequested||lifetime.IsCancellationRequested)return;pendingLocationSwitch=false;
 // No reconnect happens when the live connection already uses the selected profile.
 if(selected?.Id==connection.ProfileId&&connection.Phase=="Connected")return;await ToggleConnection(true);
}
async Task RefreshSubscriptionIfDue()
{
 // The refresh is skipped while the state is ephemeral, shutdown has begun, work is in progress,
 // the connection is in a transitional phase, or the URL is blank. It also waits until the
 // millisecond tick count reaches nextSubscriptionRefresh, for example a deadline of 5000 at tick
 // 4000 returns without importing.
 if(state.Ephemeral||lifetime.IsCancellationRequested||busy||connecting||preparingConnection||connection.Phase is "Connecting" or "Verifying" or "Stopping"||string.IsNullOrWhiteSpace(state.Value.Url)||Environment.TickCount64<nextSubscriptionRefresh)return;
 await ImportAsync(state.Value.Url);
}
async Task RefreshLocationCatalogAsync()
{
 // locationCatalogRefreshing keeps downloads from overlapping, and the finally block resets it on
 // every exit path.
 if(locationCatalogRefreshing||lifetime.IsCancellationRequested)return;locationCatalogRefreshing=true;
 // Only the listed exception types are caught and logged, and the current catalog stays in use.
 // Any other exception propagates to the caller.
 try
 {
  // A null body or a cancellation during the download leaves the current catalog untouched.
  byte[]? body=await LocationCatalog.DownloadAsync(lifetime.Token);if(body is null||lifetime.IsCancellationRequested)return;
  // The body is parsed into a LocationCatalog before anything is saved, so a body that fails to
  // parse is never stored. The raw bytes are kept in state as UTF-8 text, and Render then rebuilds
  // the UI with the new geography.
  LocationCatalog next=new(body);state.Save(state.Value with { LocationCatalog=Encoding.UTF8.GetString(body)});geography.Catalog=next;Render();
 }
 catch(Exception ex) when(ex is IOException or CryptographicException or FormatException or JsonException or InvalidOperationException){Log("location-catalog.cache-retained");}
 finally{locationCatalogRefreshing=false;}
}
}
