"""
Stand-in for the driver SDK's Python package, written from the code the recorder generates: the
driver. It connects to the test server as a "Python" driver of one app under test (by app_id, else by
app_name) and runs each call as a command on that app, in the format at the top of
stubs/Server/Program.cs, with the command and parameter names of the C# driver stand-in (stubs/Driver).
"""
import enum

from .altobject import AltObject
from .communication import Connection


class By(enum.Enum):
    """Selectors; the recorder finds objects by path only."""
    PATH = "PATH"


def vector(coordinates):
    x, y = coordinates
    return {"x": float(x), "y": float(y)}


class AltDriver:

    def __init__(self, host="127.0.0.1", port=13000, app_name="", secure_mode=False, app_id=None):
        self._connection = Connection(host, port, app_name, app_id, secure_mode)

    def stop(self):
        self._connection.close()

    def _send(self, command_name, parameters=None):
        return self._connection.send(command_name, parameters)

    def find_object(self, by, value):
        data = self._send("findObject", {"by": by.value, "value": value, "cameraBy": "NAME", "cameraValue": "", "enabled": True})
        return AltObject(self._connection, data)

    def load_scene(self, scene_name, load_single=True):
        self._send("loadScene", {"sceneName": scene_name, "loadSingle": load_single})

    def hold_button(self, coordinates, duration):
        """Presses and holds at one point for duration seconds: a swipe that ends where it starts."""
        self._send("swipe", {"start": vector(coordinates), "end": vector(coordinates), "duration": duration, "wait": True})

    def swipe(self, start, end, duration):
        self._send("swipe", {"start": vector(start), "end": vector(end), "duration": duration, "wait": True})

    def key_down(self, key_code, power=1):
        self._send("keyDown", {"keyCode": key_code.name, "power": power})

    def key_up(self, key_code):
        self._send("keyUp", {"keyCode": key_code.name})

    def move_mouse(self, coordinates, duration=0.1):
        self._send("moveMouse", {"coordinates": vector(coordinates), "duration": duration, "wait": True})

    def begin_touch(self, coordinates):
        return self._send("beginTouch", {"coordinates": vector(coordinates)})

    def move_touch(self, finger_id, coordinates):
        self._send("moveTouch", {"fingerId": finger_id, "coordinates": vector(coordinates)})

    def end_touch(self, finger_id):
        self._send("endTouch", {"fingerId": finger_id})
