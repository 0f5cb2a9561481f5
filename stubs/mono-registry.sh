#!/usr/bin/env bash
# Stand-in step for Windows' registry: every Windows has HKEY_CURRENT_USER\Control Panel\Mouse\DoubleClickSpeed
# (default "500"); Mono's registry lacks it, so this writes it there through the registry API when it is absent.
csharp -e 'if (Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Control Panel\Mouse", "DoubleClickSpeed", null) == null) Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Control Panel\Mouse", "DoubleClickSpeed", "500");'
