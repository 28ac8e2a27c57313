// Stand-in for the game assembly (Valheim): filled in as the plug-in needs it.
