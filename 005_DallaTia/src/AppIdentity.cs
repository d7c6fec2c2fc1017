namespace DallaTia;

/// <summary>
/// The per-build facts the shared library needs but cannot hard-code, because several builds share it.
///
/// At start-up the consuming app calls <see cref="Use"/> once with its own identity, before
/// the library is used. Until then <see cref="Current"/> is <see cref="DallaTia"/>.
/// </summary>
public sealed record AppIdentity(
   string Name,
   string DataFolderName,
   string? LicenseProduct
) {
   /// <summary>The database file inside the app's data folder.</summary>
   public string DatabaseFileName { get; init; } = "dallatia.db";

   /// <summary>The prefix of this app's machine ids.</summary>
   public string MachineIdPrefix { get; init; } = "DallaTia";

   /// <summary>Whether a display machine keeps working when the licence server is unreachable.</summary>
   public bool LicenceKeepsWorkingOffline { get; init; }

   /// <summary>The page the "Buy…" button opens, or <see langword="null"/> for no purchase option.</summary>
   public Uri? BuyPage { get; init; }

   /// <summary>Whether this build offers Winamp.</summary>
   public bool OffersWinamp { get; init; }

   /// <summary>Whether this build uses AudioDJ Studio.</summary>
   public bool UsesAudioDjStudio { get; init; }

   /// <summary>Whether this build offers song levelling at all.</summary>
   public bool OffersSongLevelling { get; init; }

   /// <summary>Licences issued under another product that this build should still accept.</summary>
   public IReadOnlyList<string> AlsoAcceptsProducts { get; init; } = [];

   /// <summary>Installs the identity for this process. Call once, before the library is used.</summary>
   public static void Use(AppIdentity identity) => Current = identity;

   // ---- The builds ----

   /// <summary>DallaTia – the default identity; it names no licence product.</summary>
   public static AppIdentity DallaTia { get; } = new(
      Name: "DallaTia",
      DataFolderName: "DallaTia",
      LicenseProduct: null) { OffersSongLevelling = true };

   /// <summary>DallaTia Desktop – a copy of the <see cref="DallaTia"/> identity.</summary>
   public static AppIdentity DallaTiaDesktop { get; } = DallaTia with { };

   /// <summary>Show Presenter Pro – Winamp and AudioDJ Studio.</summary>
   public static AppIdentity ShowPresenterPro { get; } = new(
      Name: "Show Presenter Pro",
      DataFolderName: "Show Presenter Pro.NET",
      LicenseProduct: "ShowPresenter") {
      DatabaseFileName = "showpresenter.db",
      MachineIdPrefix = "ShowPresenterPro",
      LicenceKeepsWorkingOffline = true,
      OffersWinamp = true,
      UsesAudioDjStudio = true,
      AlsoAcceptsProducts = ["ShowPresenterWinamp"],
      BuyPage = new("https://shop.example/pricing"),
   };

   /// <summary>The identity in force. Defaults to <see cref="DallaTia"/> until <see cref="Use"/> is called.</summary>
   public static AppIdentity Current { get; private set; } = DallaTia;
}
