#!/bin/bash
# Inicia o programa fora do Windows: sob o Mono, num Xvfb quando não há tela, com os substitutos de stubs/.
# Uso: ./iniciar.sh [pasta do FazEscala.exe]   (por padrão, a da compilação Release)
raiz=$(cd "$(dirname "$0")" && pwd)
exe=${1:-$raiz/src/bin/Release/net48}/FazEscala.exe
# o Windows grava o MachineGuid ao ser instalado; aqui ele vem do /etc/machine-id, só quando falta
chave=/etc/mono/registry/LocalMachine/software/microsoft/cryptography
if ! grep -qs MachineGuid "$chave/values.xml"; then
  mkdir -p "$chave"
  echo "<values><value name=\"MachineGuid\" type=\"string\">$(cat /etc/machine-id)</value></values>" > "$chave/values.xml"
fi
export PATH="$raiz/stubs:$PATH" MONO_IOMAP=all
if [ -z "$DISPLAY" ]; then exec xvfb-run -a mono "$exe"; else exec mono "$exe"; fi
