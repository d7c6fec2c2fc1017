using DallaTia;

namespace DallaTia;

/// <summary>
/// What the app build offers.
/// </summary>
public static class Features {
   /// <summary>Whether the build in force uses AudioDJ Studio.</summary>
   public static bool AudioDjStudio => AppIdentity.Current.UsesAudioDjStudio;

   /// <summary>
   /// Fixed values, not derived from AppIdentity.Current, unlike AudioDjStudio above.
   /// </summary>
   public static readonly bool Requests = true;
   public static readonly bool Winamp = false;
   public static readonly bool SongLevelling = false;
}
