#!/bin/sh
# Points the host names that the game's code holds at this machine (127.0.0.1), where the server stand-ins listen.
HOSTS="api.racing.example backend.racing.example backend.vallanex.example backend.example report.example graph.facebook.com"
for r in us eu cn; do HOSTS="$HOSTS $r.game-server.example ${r}ws.game-server.example"; done
for h in $HOSTS; do
  grep -q "[[:space:]]$h\$" /etc/hosts 2>/dev/null || echo "127.0.0.1 $h" >> /etc/hosts
done
