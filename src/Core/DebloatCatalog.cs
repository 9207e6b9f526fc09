using System;
using System.Collections.Generic;

namespace Dalvidex.Core
{
    /// <summary>
    /// Vorinstallierte Microsoft-Apps.
    /// </summary>
    public static class DebloatCatalog
    {
        public static IReadOnlyList<DebloatApp> All { get; } = new List<DebloatApp>
        {
            new DebloatApp
            {
                Id = "d.cortana", Name = "Cortana",
                Package = "Microsoft.549981C3F5F10",
                Description = "Sprachassistent mit Hintergrunddienst und Cloud-Anbindung.",
            },
            new DebloatApp
            {
                Id = "d.bingnews", Name = "Bing News",
                Package = "Microsoft.BingNews",
                Description = "Nachrichten-App mit Werbe-Feed.",
            },
            new DebloatApp
            {
                Id = "d.bingweather", Name = "Bing Wetter",
                Package = "Microsoft.BingWeather",
                Description = "Wetter-App mit Standort- und Telemetriezugriff.",
            },
            new DebloatApp
            {
                Id = "d.gethelp", Name = "Tipps & Hilfe",
                Package = "Microsoft.GetHelp", Level = 1,
                Description = "Support-App, die praktisch nie geöffnet wird.",
            },
            new DebloatApp
            {
                Id = "d.getstarted", Name = "Erste Schritte",
                Package = "Microsoft.Getstarted", Level = 1,
                Description = "Willkommens-App mit Tipps und Vorschlägen.",
            },
            new DebloatApp
            {
                Id = "d.officehub", Name = "Office Hub",
                Package = "Microsoft.MicrosoftOfficeHub", Level = 1,
                Description = "Werbung für Microsoft 365, kein echtes Office.",
            },
            new DebloatApp
            {
                Id = "d.solitaire", Name = "Solitaire",
                Package = "Microsoft.MicrosoftSolitaireCollection", Level = 1,
                Description = "Kartenspiel mit Werbung und In-App-Käufen.",
            },
            new DebloatApp
            {
                Id = "d.people", Name = "Kontakte",
                Package = "Microsoft.People", Level = 1,
                Description = "Kontakte-App, ersetzt durch Outlook und Web.",
            },
            new DebloatApp
            {
                Id = "d.skype", Name = "Skype",
                Package = "Microsoft.SkypeApp", Level = 1,
                Description = "Alte Skype-App, in Teams aufgegangen.",
            },
            new DebloatApp
            {
                Id = "d.todos", Name = "Microsoft To Do",
                Package = "Microsoft.Todos", Level = 1,
                Description = "Aufgabenverwaltung inklusive Hintergrund-Sync.",
            },
            new DebloatApp
            {
                Id = "d.feedback", Name = "Feedback-Hub",
                Package = "Microsoft.WindowsFeedbackHub", Level = 1,
                Description = "Sendet Feedback und Diagnosedaten an Microsoft.",
            },
            new DebloatApp
            {
                Id = "d.maps", Name = "Windows Karten",
                Package = "Microsoft.WindowsMaps", Level = 1,
                Description = "Offline-Karten-App mit Hintergrunddiensten.",
            },
            new DebloatApp
            {
                Id = "d.xboxapp", Name = "Xbox (Konsole)",
                Package = "Microsoft.XboxApp", Level = 1,
                Description = "Alte Xbox-Konsolen-App.",
            },
            new DebloatApp
            {
                Id = "d.xboxoverlay", Name = "Xbox Game Overlay",
                Package = "Microsoft.XboxGamingOverlay", Level = 1,
                Description = "Overlay, das sich in Spiele einhängt und Frames kostet.",
            },
            new DebloatApp
            {
                Id = "d.xboxtcui", Name = "Xbox TCUI",
                Package = "Microsoft.Xbox.TCUI", Level = 1,
                Description = "Oberflächen-Bestandteil der Xbox-Integration.",
            },
            new DebloatApp
            {
                Id = "d.yourphone", Name = "Phone Link",
                Package = "Microsoft.YourPhone", Level = 1,
                Description = "Handy-Kopplung mit dauerhaftem Hintergrunddienst.",
            },
            new DebloatApp
            {
                Id = "d.zunemusic", Name = "Media Player",
                Package = "Microsoft.ZuneMusic", Level = 1,
                Description = "Media-Player-App aus dem Store.",
            },
            new DebloatApp
            {
                Id = "d.zunevideo", Name = "Filme & TV",
                Package = "Microsoft.ZuneVideo", Level = 1,
                Description = "Film- und Serien-Store.",
            },
            new DebloatApp
            {
                Id = "d.teams", Name = "Teams (Consumer)",
                Package = "MicrosoftTeams", Level = 1,
                Description = "Chat-App, die sich in den Autostart hängt.",
            },
            new DebloatApp
            {
                Id = "d.mail", Name = "Mail & Kalender",
                Package = "microsoft.windowscommunicationsapps", Level = 1,
                Description = "Alte Mail- und Kalender-App.",
            },
            new DebloatApp
            {
                Id = "d.mixed", Name = "Mixed Reality Portal",
                Package = "Microsoft.MixedReality.Portal", Level = 1,
                Description = "VR-Portal, praktisch nie benötigt.",
            },
            new DebloatApp
            {
                Id = "d.viewer3d", Name = "3D-Viewer",
                Package = "Microsoft.Microsoft3DViewer", Level = 1,
                Description = "Betrachter für 3D-Modelle.",
            },
            new DebloatApp
            {
                Id = "d.onenote", Name = "OneNote (Store)",
                Package = "Microsoft.Office.OneNote", Level = 1,
                Description = "Store-Version von OneNote mit Sync-Dienst.",
            },
            new DebloatApp
            {
                Id = "d.powerautomate", Name = "Power Automate",
                Package = "Microsoft.PowerAutomateDesktop", Level = 1,
                Description = "Automatisierungs-Tool mit Hintergrundprozessen.",
            },
            new DebloatApp
            {
                Id = "d.speedtest", Name = "Netzwerk-Speedtest",
                Package = "Microsoft.NetworkSpeedTest",
                Description = "Speedtest-App mit Werbung.",
            },

            // ================== Level 2 – optional ==================
            new DebloatApp
            {
                Id = "d.clipchamp", Name = "Clipchamp",
                Package = "Clipchamp.Clipchamp", Level = 2,
                Description = "Videoschnitt-Tool, das Windows 11 mitbringt.",
            },
            new DebloatApp
            {
                Id = "d.devhome", Name = "Dev Home",
                Package = "Microsoft.Windows.DevHome", Level = 2,
                Description = "Entwickler-Dashboard – für Gamer unnötig.",
            },
            new DebloatApp
            {
                Id = "d.copilot", Name = "Copilot",
                Package = "Microsoft.Copilot", Level = 2,
                Description = "KI-Assistent mit Cloud-Anbindung.",
            },
            new DebloatApp
            {
                Id = "d.outlook", Name = "Outlook (neu)",
                Package = "Microsoft.OutlookForWindows", Level = 2,
                Description = "Neue Outlook-App mit Hintergrund-Sync.",
            },
            new DebloatApp
            {
                Id = "d.gaming", Name = "Xbox-App",
                Package = "Microsoft.GamingApp", Level = 2,
                Description = "Xbox-App für PC-Spiele und Game Pass.",
            },
            new DebloatApp
            {
                Id = "d.stickynotes", Name = "Sticky Notes",
                Package = "Microsoft.MicrosoftStickyNotes", Level = 2,
                Description = "Notizzettel mit Cloud-Sync.",
            },
            new DebloatApp
            {
                Id = "d.alarms", Name = "Alarme & Uhr",
                Package = "Microsoft.WindowsAlarms", Level = 2,
                Description = "Uhr-, Timer- und Wecker-App.",
            },
            new DebloatApp
            {
                Id = "d.recorder", Name = "Sprachrekorder",
                Package = "Microsoft.WindowsSoundRecorder", Level = 2,
                Description = "Audio-Aufnahme-App.",
            },
            new DebloatApp
            {
                Id = "d.paint3d", Name = "Paint 3D",
                Package = "Microsoft.MSPaint", Level = 2,
                Description = "3D-Malprogramm, wird nicht mehr weiterentwickelt.",
            },

            // ================== Level 3 – heikel ==================
            new DebloatApp
            {
                Id = "d.camera", Name = "Kamera",
                Package = "Microsoft.WindowsCamera", Level = 3,
                Description = "Kamera-App – nur entfernen, wenn du keine Webcam nutzt.",
            },
            new DebloatApp
            {
                Id = "d.photos", Name = "Fotos",
                Package = "Microsoft.Windows.Photos", Level = 3,
                Description = "Foto-Viewer mit Hintergrund-Indizierung.",
            },
            new DebloatApp
            {
                Id = "d.snipping", Name = "Ausschneiden & Skizzieren",
                Package = "Microsoft.ScreenSketch", Level = 3,
                Description = "Screenshot-Tool – nützlich für Fehlerberichte.",
            },
            new DebloatApp
            {
                Id = "d.store", Name = "Microsoft Store",
                Package = "Microsoft.WindowsStore", Level = 3,
                Description = "Der Store selbst. Entfernen verhindert App-Installationen.",
            },

            // ------ Zusätzlich gefundene vorinstallierte Pakete ------
            new DebloatApp
            {
                Id = "d.bingsearch", Name = "Bing-Suche",
                Package = "Microsoft.BingSearch",
                Description = "Bing in der Windows-Suche.",
            },
            new DebloatApp
            {
                Id = "d.webexp", Name = "Widgets-Laufzeit",
                Package = "MicrosoftWindows.Client.WebExperience", Level = 1,
                Description = "Web Experience Pack für Widgets und Nachrichten.",
            },
            new DebloatApp
            {
                Id = "d.widgetsrt", Name = "Widgets-Runtime",
                Package = "Microsoft.WidgetsPlatformRuntime", Level = 1,
                Description = "Zweite Widgets-Laufzeit unter Windows 11.",
            },
            new DebloatApp
            {
                Id = "d.copilotprov", Name = "Copilot-Provider",
                Package = "Microsoft.Windows.Ai.Copilot.Provider", Level = 2,
                Description = "Stellt Copilot in der Shell bereit.",
            },
            new DebloatApp
            {
                Id = "d.edgeassist", Name = "Edge Game Assist",
                Package = "Microsoft.Edge.GameAssist", Level = 1,
                Description = "Edge-Overlay in Spielen.",
            },
            new DebloatApp
            {
                Id = "d.quickassist", Name = "Schnelle Hilfe",
                Package = "MicrosoftCorporationII.QuickAssist", Level = 2,
                Description = "Fernwartung ohne Extra-Programm.",
            },
            new DebloatApp
            {
                Id = "d.family", Name = "Family Safety",
                Package = "MicrosoftCorporationII.MicrosoftFamily", Level = 1,
                Description = "Familienfunktionen und Berichte.",
            },
            new DebloatApp
            {
                Id = "d.crossdev", Name = "Cross Device",
                Package = "MicrosoftWindows.CrossDevice", Level = 2,
                Description = "Phone Link in Explorer und Kamera.",
            },
            new DebloatApp
            {
                Id = "d.xboxstt", Name = "Xbox Sprache",
                Package = "Microsoft.XboxSpeechToTextOverlay", Level = 2,
                Description = "Sprache-zu-Text im Game Bar Overlay.",
            },
            new DebloatApp
            {
                Id = "d.xboxoldov", Name = "Xbox Game Overlay (alt)",
                Package = "Microsoft.XboxGameOverlay", Level = 2,
                Description = "Altes Xbox-Overlay neben der Game Bar.",
            },
            new DebloatApp
            {
                Id = "d.xboxid", Name = "Xbox Identity",
                Package = "Microsoft.XboxIdentityProvider", Level = 3,
                Description = "Xbox-Anmeldung. Game Pass und Minecraft können danach nicht anmelden.",
            },
            new DebloatApp
            {
                Id = "d.msteams", Name = "Teams (neu)",
                Package = "MSTeams", Level = 1,
                Description = "Neues Consumer-Teams neben der alten App.",
            },
            new DebloatApp
            {
                Id = "d.whiteboard", Name = "Whiteboard",
                Package = "Microsoft.Whiteboard", Level = 1,
                Description = "Whiteboard-App aus dem Store.",
            },
            new DebloatApp
            {
                Id = "d.journal", Name = "Journal",
                Package = "Microsoft.MicrosoftJournal", Level = 2,
                Description = "Copilot+-Notizbuch.",
            },
            new DebloatApp
            {
                Id = "d.storebuy", Name = "Store-Kauf",
                Package = "Microsoft.StorePurchaseApp", Level = 3,
                Description = "Store-Käufe. Ohne Store-Spiele oft verzichtbar.",
            },
            new DebloatApp
            {
                Id = "d.gamingsvc", Name = "Gaming Services",
                Package = "Microsoft.GamingServices", Level = 3,
                Description = "Store- und Xbox-Spiele-Runtime.",
            },
            new DebloatApp
            {
                Id = "d.spotify", Name = "Spotify (OEM)",
                Package = "SpotifyAB.SpotifyMusic", Level = 1,
                Description = "Vorinstalliertes Spotify mancher Hersteller.",
            },
            new DebloatApp
            {
                Id = "d.disney", Name = "Disney+ (OEM)",
                Package = "Disney.37853FC22B2CE", Level = 1,
                Description = "Vorinstalliertes Disney+ mancher Hersteller.",
            },
            new DebloatApp
            {
                Id = "d.linkedin", Name = "LinkedIn",
                Package = "7EE7776C.LinkedInforWindows", Level = 1,
                Description = "LinkedIn-App aus dem Store.",
            },
        };
    }
}
