using Refractored.Xam.Settings;
using Refractored.Xam.Settings.Abstractions;

namespace BraroNo.Helpers
{
  /// <summary>
  /// This is the Settings static class that can be used in your Core solution or in any
  /// of your client applications. All settings are laid out the same exact way with getters
  /// and setters. 
  /// </summary>
  public static class Settings
  {
	  /// <summary>
	  /// Every getter reads the platform store on each call, and every setter writes straight
	  /// through to it.
	  /// </summary>
	  private static ISettings AppSettings
	  {
		  get
		  {
			  return CrossSettings.Current;
		  }
	  }

	  #region Setting Constants

	  /// <summary>
	  /// Keys are persisted on the device, so renaming one makes saved values unreadable and the
	  /// getter falls back to its default.
	  /// </summary>
	  private const string GuideKey = "guide";
	  private static readonly string GuideDefault = string.Empty;

      private const string AutoPlayKey = "autoplay";
      /// <summary>
      /// Getters return these defaults until a value has been written under the key.
      /// </summary>
      private const bool AutoPlayDefault = true;

      private const string PlayInCellularKey = "play_in_cellular";
      private const bool PlayInCellularDefault = false;

      private const string NotifyFilterKey = "notify_filter";
      private const string NofifyFilterDefault = "11111";


	  #endregion


    public static string Guide
    {
      get
      {
        return AppSettings.GetValueOrDefault(GuideKey, GuideDefault);
      }
      set
      {
        AppSettings.AddOrUpdateValue(GuideKey, value);
      }
    }

    /// <summary>
    /// Is AutoPlay enabled
    /// </summary>
    public static bool AutoPlay
    {
      get { return AppSettings.GetValueOrDefault(AutoPlayKey, AutoPlayDefault); }
      set { AppSettings.AddOrUpdateValue(AutoPlayKey, value); }
    }

    public static bool PlayInCellular
    {
      get { return AppSettings.GetValueOrDefault(PlayInCellularKey, PlayInCellularDefault); }
      set { AppSettings.AddOrUpdateValue(PlayInCellularKey, value); }
    }

    /// <summary>
    /// Stored and returned as a raw string; the default applies only while nothing has been saved.
    /// </summary>
    public static string NotifyFilter
    {
      get { return AppSettings.GetValueOrDefault(NotifyFilterKey, NofifyFilterDefault); }
      set { AppSettings.AddOrUpdateValue(NotifyFilterKey, value); }
    }


  }
}
