-- The chat server for the tests and the example: the real Prosody from Debian, on loopback only.
-- server/start runs it from a scratch folder; the relative paths below resolve against that folder.
run_as_root = true
data_path = "data"
log = { info = "prosody.log" }
interfaces = { "127.0.0.1" }
c2s_ports = { 5322 }
modules_enabled = { "roster"; "saslauth"; "disco"; "register" }
modules_disabled = { "s2s" }
allow_registration = true
c2s_require_encryption = false
allow_unencrypted_plain_auth = true

VirtualHost "localhost"

Component "conference.localhost" "muc"
	muc_room_locking = false

Component "broadcast.localhost" "broadcast"
	broadcast_senders = { "alice@localhost" }
