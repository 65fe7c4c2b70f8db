// The start that the host calls: it names the plugin's entry and exit points.
[assembly: Rage.Attributes.Plugin("Seatbelt", EntryPoint = "Seatbelt.EntryPoint.Main", ExitPoint = "Seatbelt.EntryPoint.OnUnload")]
