#!/bin/sh
# Стенд steamcmd (не Steam): выполняет сценарий +runscript, который пишет SteamCmd.ScriptUpdate:
# force_install_dir задаёт папку, app_update создаёт её и кладёт в неё appmanifest_<app>.acf.
script=""
while [ $# -gt 0 ]; do
  [ "$1" = "+runscript" ] && { script="$2"; shift; }
  shift
done
[ -f "$script" ] || { echo "ERROR! Failed to load script '$script'"; exit 1; }
dir=""
while read -r cmd rest; do
  arg=${rest%% *}
  case "$cmd" in
    force_install_dir) dir=$(echo "$rest" | tr -d '"') ;;
    login) echo "Logging in user '$arg' to Steam Public...OK" ;;
    app_update)
      [ -n "$dir" ] || { echo "ERROR! No install folder"; exit 1; }
      mkdir -p "$dir/steamapps" && printf '"AppState"\n{\n\t"appid"\t\t"%s"\n\t"StateFlags"\t\t"4"\n}\n' "$arg" > "$dir/steamapps/appmanifest_$arg.acf"
      echo "Success! App '$arg' fully installed." ;;
  esac
done < "$script"
