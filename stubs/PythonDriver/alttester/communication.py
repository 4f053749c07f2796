"""
Stand-in for the driver SDK's Python package, written from the code the recorder generates: the
driver's WebSocket connection to the test server, in the format at the top of stubs/Server/Program.cs.

It connects to /altws with the app's tags in the query string, waits for {"commandName":"connected"}
(or the server's close code and reason), then sends one command at a time,
{"messageId":"7","commandName":...,parameters}, and waits for the answer with that messageId:
its "data", or its "error" raised as the exception the app named. Notifications are skipped.
"""
import json
import ssl
import struct
import time
from urllib.parse import urlencode

import websocket

from .exceptions import AltException, CommandResponseTimeoutException, ConnectionException, from_error

CONNECT_TIMEOUT = 60
COMMAND_TIMEOUT = 60


class Connection:

    def __init__(self, host, port, app_name, app_id, secure_mode, driver_type="Python"):
        query = urlencode({
            "appName": app_name or "", "platform": "unknown", "platformVersion": "unknown",
            "deviceInstanceId": "unknown", "appId": app_id or "unknown", "driverType": driver_type,
        })
        url = "{}://{}:{}/altws?{}".format("wss" if secure_mode else "ws", host, port, query)
        # As the C# driver stand-in, any certificate is taken. The server stand-in runs on Mono, whose TLS
        # offers only TLS 1.0 with SHA-1 signatures, which OpenSSL 3 refuses above security level 0.
        sslopt = {"cert_reqs": ssl.CERT_NONE, "check_hostname": False, "ciphers": "DEFAULT:@SECLEVEL=0"} if secure_mode else {}
        self._last_id = 0
        self._ws = None

        # As the C# driver stand-in does, keep trying to open the socket until the connect timeout is up
        # (a TLS failure ends it at once).
        deadline = time.monotonic() + CONNECT_TIMEOUT
        while True:
            try:
                self._ws = websocket.create_connection(url, timeout=5, sslopt=sslopt)
                break
            except (OSError, websocket.WebSocketException) as e:
                if isinstance(e, ssl.SSLError) or time.monotonic() >= deadline:
                    raise ConnectionException(
                        "Could not connect to the test server at {}:{}: {}".format(host, port, e)) from None
                time.sleep(0.5)

        # The server accepts the driver, or closes it with its reason (e.g. no app with the given tags).
        message = self._receive(deadline, "the server's answer to the connection")
        if message.get("commandName") != "connected":
            self.close()
            raise ConnectionException("Unexpected first message from the test server: {}".format(message))

    def _receive(self, deadline, waiting_for):
        """The next text message as a dict; raises when the server closes the connection or time is up."""
        while True:
            self._ws.settimeout(max(0.1, deadline - time.monotonic()))
            try:
                opcode, data = self._ws.recv_data(control_frame=True)
            except websocket.WebSocketTimeoutException:
                raise CommandResponseTimeoutException("No answer for " + waiting_for) from None
            except (OSError, websocket.WebSocketException) as e:
                raise ConnectionException("Connection to the test server lost: {}".format(e)) from None
            if opcode == websocket.ABNF.OPCODE_CLOSE:
                code = struct.unpack("!H", data[:2])[0] if len(data) >= 2 else None
                reason = data[2:].decode("utf-8", "replace") if len(data) > 2 else "Driver disconnected"
                self._ws.shutdown()
                raise ConnectionException(
                    "Connection closed by the test server (code {}): {}".format(code, reason))
            if opcode == websocket.ABNF.OPCODE_TEXT:
                return json.loads(data.decode("utf-8") if isinstance(data, bytes) else data)

    def send(self, command_name, parameters=None):
        """Sends one command to the app and returns its answer's data."""
        if self._ws is None or not self._ws.connected:
            raise AltException("Driver disconnected")
        self._last_id += 1
        message_id = str(self._last_id)
        command = dict(parameters or {})
        command["messageId"] = message_id
        command["commandName"] = command_name
        self._ws.send(json.dumps(command))

        deadline = time.monotonic() + COMMAND_TIMEOUT
        while True:
            answer = self._receive(deadline, "{} within {} s".format(command_name, COMMAND_TIMEOUT))
            if answer.get("isNotification") or answer.get("messageId") != message_id:
                continue
            if answer.get("error"):
                raise from_error(answer["error"])
            return answer.get("data")

    def close(self):
        if self._ws is not None:
            self._ws.close()
