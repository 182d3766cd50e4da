#!/bin/sh
# 起動メニュー: opens the Desktop program's screen with its token.
# Usage: tools/open-screen.sh [port]   (run from the Desktop's working folder; default port 8765)
port=${1:-8765}
file="logs/local-api-$port.json"
if [ ! -r "$file" ]; then
  echo "$file が見つかりません。作業フォルダーで dotnet out/HikariDenwaSimulator.Desktop.dll --port=$port を起動してから実行してください。" >&2
  exit 1
fi
token=$(sed -n 's/.*"Token":"\([0-9A-Fa-f]*\)".*/\1/p' "$file")
if [ -z "$token" ]; then
  echo "$file から認証情報を読み取れません。" >&2
  exit 1
fi
url="http://127.0.0.1:$port/#$token"
if command -v xdg-open >/dev/null 2>&1 && xdg-open "$url" 2>/dev/null; then
  exit 0
fi
echo "ブラウザーを開けません。次のアドレスを開いてください: $url"
