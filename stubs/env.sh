# Aponta o connector (serviço, ajudante e janela) para os stand-ins locais de stubs/, que não são
# os servidores reais. Uso, na raiz do repositório: source stubs/env.sh
export STUBS_DATA="${STUBS_DATA:-$PWD/stubs-data}"
export STUBS_NETBO_HTTP_PORT="${STUBS_NETBO_HTTP_PORT:-9080}"
S=https://localhost:${STUBS_PORT:-9443}
export DC2C_LICENCE_BASE=$S/licencas/api/
export DC2C_PAY_BASE=$S/licencas/api/licence/payments/
export DC2C_UPDATE_BASE=$S/norvale/apk/
export DC2C_NETBO_BASE=$S/netbo
export DC2C_MOLONI_BASE=$S/moloni/v1
export DC2C_VENDUS_BASE=$S/vendus/ws/v1.1
export DC2C_JASMIN_IDENTITY_BASE=$S/jasmin/identity
export DC2C_JASMIN_API_BASE=$S/jasmin/api
# O .NET confia no certificado dos stand-ins por esta variável (lida ao arrancar o processo).
export SSL_CERT_FILE="$STUBS_DATA/stubs-cert.pem"
# sc.exe e schtasks.exe (gestor de serviços e Agendador de Tarefas) são stand-ins em stubs/bin.
export PATH="$PWD/stubs/bin:$PATH"
unset S
