// Stand-in for the core library (KydlCore / FensaroCore): filled in as the plug-in needs it.
