#!/usr/bin/env bash
# Checks the sign-in stand-in (stubs/SignInServer) the way its clients use it, with curl: discovery,
# then authorize -> token -> refresh with PKCE for Telnotor identity and for Microsoft sign-in, the
# Google refresh grant and a Gmail call, and the access-status round trip. Exits non-zero on the
# first thing that does not hold. Needs the server running (start.sh) and jq.
set -euo pipefail
BASE=${SIGNIN_URL:-http://127.0.0.1:${SIGNIN_PORT:-5090}}
REDIRECT=http://127.0.0.1:7890/callback
fail() { echo "FAIL: $*" >&2; exit 1; }
b64url() { base64 -w0 | tr '+/' '-_' | tr -d '='; }
query() { sed -n "s/.*[?&]$1=\([^&]*\).*/\1/p" | head -1; }

# One authorize -> token round trip with PKCE; prints the token response.
code_flow() { # authority-path authorize-path token-path client scope [extra query]
  local authorize=$1 token=$2 client=$3 scope=$4 extra=${5:-}
  local verifier challenge state location code
  verifier=$(head -c 48 /dev/urandom | b64url)
  challenge=$(printf '%s' "$verifier" | openssl dgst -sha256 -binary | b64url)
  state=$(head -c 12 /dev/urandom | b64url)
  location=$(curl -sS -o /dev/null -w '%{redirect_url}' -G "$authorize" \
    --data-urlencode "client_id=$client" --data-urlencode "redirect_uri=$REDIRECT" \
    --data-urlencode "response_type=code" --data-urlencode "scope=$scope" \
    --data-urlencode "state=$state" --data-urlencode "nonce=n-$state" \
    --data-urlencode "code_challenge=$challenge" --data-urlencode "code_challenge_method=S256" $extra)
  [[ $location == "$REDIRECT"* ]] || fail "authorize did not redirect to the app: $location"
  [ "$(printf '%s' "$location" | query state)" = "$state" ] || fail "state not returned"
  code=$(printf '%s' "$location" | query code)
  [ -n "$code" ] || fail "no code in $location"
  # A wrong verifier must be refused before the right one is used (the code is spent either way).
  curl -sS "$token" -d grant_type=authorization_code -d "client_id=$client" --data-urlencode "code=$code" \
    --data-urlencode "redirect_uri=$REDIRECT" --data-urlencode "code_verifier=${verifier}x" | jq -e '.error == "invalid_grant"' >/dev/null \
    || fail "a wrong code_verifier was accepted"
  location=$(curl -sS -o /dev/null -w '%{redirect_url}' -G "$authorize" \
    --data-urlencode "client_id=$client" --data-urlencode "redirect_uri=$REDIRECT" \
    --data-urlencode "response_type=code" --data-urlencode "scope=$scope" \
    --data-urlencode "state=$state" --data-urlencode "nonce=n-$state" \
    --data-urlencode "code_challenge=$challenge" --data-urlencode "code_challenge_method=S256" $extra)
  code=$(printf '%s' "$location" | query code)
  curl -sS "$token" -d grant_type=authorization_code -d "client_id=$client" --data-urlencode "code=$code" \
    --data-urlencode "redirect_uri=$REDIRECT" --data-urlencode "code_verifier=$verifier"
}
claims() { cut -d. -f2 | tr '_-' '/+' | { read -r s; while [ $(( ${#s} % 4 )) -ne 0 ]; do s="$s="; done; printf '%s' "$s"; } | base64 -d; }

echo "== Telnotor identity"
disco=$(curl -fsS "$BASE/.well-known/openid-configuration")
[ "$(jq -r .issuer <<<"$disco")" = "$BASE" ] || fail "issuer is not the authority"
curl -fsS "$(jq -r .jwks_uri <<<"$disco")" | jq -e '.keys[0].kty == "RSA"' >/dev/null || fail "jwks"
tokens=$(code_flow "$(jq -r .authorization_endpoint <<<"$disco")" "$(jq -r .token_endpoint <<<"$disco")" \
  telnotor-email-wpf "openid profile email roles offline_access telnotor.api")
jq -e '.id_token and .access_token and .refresh_token and .token_type == "Bearer"' <<<"$tokens" >/dev/null || fail "token response: $tokens"
id=$(jq -r .id_token <<<"$tokens" | claims)
sub=$(jq -r .sub <<<"$id")
jq -e '.iss and .aud == "telnotor-email-wpf" and .nonce and .email and .tenant_id and .at_hash' <<<"$id" >/dev/null || fail "id_token claims: $id"
echo "signed in: $(jq -c '{sub, email, name, role, tenant_id}' <<<"$id")"
curl -fsS "$BASE/connect/userinfo" -H "Authorization: Bearer $(jq -r .access_token <<<"$tokens")" | jq -e ".sub == \"$sub\"" >/dev/null || fail "userinfo"
refreshed=$(curl -sS "$BASE/connect/token" -d grant_type=refresh_token -d client_id=telnotor-email-wpf \
  --data-urlencode "refresh_token=$(jq -r .refresh_token <<<"$tokens")")
jq -e '.access_token and .id_token and .refresh_token' <<<"$refreshed" >/dev/null || fail "refresh: $refreshed"
[ "$(jq -r .refresh_token <<<"$refreshed")" != "$(jq -r .refresh_token <<<"$tokens")" ] || fail "refresh token not rotated"
curl -sS "$BASE/connect/token" -d grant_type=refresh_token -d client_id=telnotor-email-wpf \
  --data-urlencode "refresh_token=$(jq -r .refresh_token <<<"$tokens")" | jq -e '.error == "invalid_grant"' >/dev/null || fail "a used refresh token still works"
echo "refresh: ok (rotated)"
curl -fsS "$BASE/access-status/$sub" | jq -e '.removed == false' >/dev/null || fail "access-status"
curl -fsS -X POST "$BASE/_test/identity/access-status/$sub" -H 'Content-Type: application/json' -d '{"removed":true}' >/dev/null
curl -fsS "$BASE/access-status/$sub" | jq -e '.removed == true' >/dev/null || fail "removal not shown"
curl -sS "$BASE/connect/token" -d grant_type=refresh_token -d client_id=telnotor-email-wpf \
  --data-urlencode "refresh_token=$(jq -r .refresh_token <<<"$refreshed")" | jq -e '.error == "invalid_grant"' >/dev/null || fail "removed user refreshed"
curl -fsS -X POST "$BASE/access-status/$sub/wiped" -H 'Content-Type: application/json' \
  -d '{"app":"AlveNix","platform":"Mac","device":"smoke","complete":true}' -o /dev/null -w '%{http_code}\n' | grep -q 204 || fail "wiped"
curl -fsS "$BASE/_test/identity/access-status/$sub" | jq -e '.Wipes[0].Complete == true or .wipes[0].complete == true' >/dev/null || fail "wipe report not kept"
curl -fsS -X POST "$BASE/_test/identity/access-status/$sub" -H 'Content-Type: application/json' -d '{"removed":false}' >/dev/null
echo "access-status: ok"

echo "== Microsoft sign-in"
ms=$(curl -fsS "$BASE/microsoft/common/v2.0/.well-known/openid-configuration")
mstokens=$(code_flow "$(jq -r .authorization_endpoint <<<"$ms")" "$(jq -r .token_endpoint <<<"$ms")" \
  smoke-client "offline_access https://outlook.office.com/IMAP.AccessAsUser.All https://outlook.office.com/SMTP.Send" \
  "--data-urlencode login_hint=tester@alvenix.test")
jq -e '.access_token and .refresh_token and (.id_token | not)' <<<"$mstokens" >/dev/null || fail "microsoft tokens: $mstokens"
msre=$(curl -sS "$(jq -r .token_endpoint <<<"$ms")" -d grant_type=refresh_token -d client_id=smoke-client \
  --data-urlencode "refresh_token=$(jq -r .refresh_token <<<"$mstokens")")
jq -e '.access_token and .refresh_token' <<<"$msre" >/dev/null || fail "microsoft refresh: $msre"
curl -fsS "$BASE/microsoft/introspect" --data-urlencode "token=$(jq -r .access_token <<<"$msre")" \
  | jq -e '.active and .email == "tester@alvenix.test"' >/dev/null || fail "introspect"
echo "microsoft: ok"

echo "== Google token + Gmail"
g=$(curl -sS "$BASE/google/token" -d grant_type=refresh_token -d client_id=smoke.apps.googleusercontent.com \
  -d client_secret=x --data-urlencode "refresh_token=1//standin-gmail-tester")
at=$(jq -r .access_token <<<"$g"); [ "$at" != null ] || fail "google token: $g"
curl -fsS "$BASE/gmail/v1/users/me/profile" -H "Authorization: Bearer $at" | jq -e '.emailAddress' >/dev/null || fail "gmail profile"
curl -sS "$BASE/google/token" -d grant_type=refresh_token -d client_id=smoke -d refresh_token=nope | jq -e '.error == "invalid_grant"' >/dev/null || fail "google accepted an unknown refresh token"
echo "google/gmail: ok"
echo "all checks passed"
