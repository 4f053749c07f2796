"""
Stand-in for the driver SDK's Python package, written from the code the recorder generates: an
object found in the app under test. Its calls are commands on the app (format: top of
stubs/Server/Program.cs), sent with the object as "altObject". A tap is a touch put down and lifted
at once on the object's screen position (a swipe that ends where it starts, so it uses no finger id),
a click is the mouse moved there and Mouse0 pressed and released: the app under test acts on what
lies under that point.
"""
import json
import time

from .exceptions import PropertyNotFoundException, WaitTimeOutException

POLL_INTERVAL = 0.5


def as_string(value):
    """A property value written as the recorder writes it in a test: True, None, 5.5, text as is."""
    if isinstance(value, str):
        return value
    if value is None or isinstance(value, (bool, int, float)):
        return str(value)
    return json.dumps(value)


def same_value(actual, expected, as_text):
    if not as_text:
        return actual == expected
    if isinstance(actual, (int, float)) and not isinstance(actual, bool):
        # A number the inspector showed as "1" may come back as 1.0.
        try:
            return float(expected) == actual
        except (TypeError, ValueError):
            return False
    return as_string(actual) == expected


class AltObject:

    def __init__(self, connection, data):
        self._connection = connection
        self._data = data
        self.name = data.get("name")
        self.id = data.get("id")
        self.x = data.get("x")
        self.y = data.get("y")

    def __repr__(self):
        return "AltObject(name={!r}, id={})".format(self.name, self.id)

    def _send(self, command_name, parameters=None):
        command = dict(parameters or {})
        command["altObject"] = self._data
        return self._connection.send(command_name, command)

    def get_screen_position(self):
        return self.x, self.y

    def tap(self):
        position = {"x": self.x, "y": self.y}
        self._connection.send("swipe", {"start": position, "end": position, "duration": 0, "wait": True})

    def click(self):
        self._connection.send("moveMouse", {"coordinates": {"x": self.x, "y": self.y}, "duration": 0, "wait": True})
        self._connection.send("keyDown", {"keyCode": "Mouse0", "power": 1})
        self._connection.send("keyUp", {"keyCode": "Mouse0"})

    def set_text(self, text):
        data = self._send("setText", {"value": text, "submit": False})
        return AltObject(self._connection, data)

    def wait_for_component_property(self, component_name, property_name, property_value, assembly,
                                    timeout=20, get_property_as_string=False, max_depth=2):
        """Reads the property until it equals property_value; raises WaitTimeOutException after timeout seconds."""
        parameters = {"component": component_name, "property": property_name, "assembly": assembly, "maxDepth": max_depth}
        deadline = time.monotonic() + timeout
        while True:
            value = self._send("getComponentProperty", parameters)
            if same_value(value, property_value, get_property_as_string):
                return value
            if time.monotonic() >= deadline:
                raise WaitTimeOutException("Property {} of {} on {} was {!r}, expected {!r}, after {} s".format(
                    property_name, component_name, self.name, as_string(value) if get_property_as_string else value,
                    property_value, timeout))
            time.sleep(POLL_INTERVAL)

    def wait_for_visual_element_property(self, property_name, property_value, timeout=20, get_property_as_string=False):
        """Reads the UI Toolkit element's property until it equals property_value; raises after timeout seconds."""
        deadline = time.monotonic() + timeout
        while True:
            properties = self._send("getAllVisualElementProperties") or {}
            if property_name not in properties:
                raise PropertyNotFoundException("Visual element {} has no property {}".format(self.name, property_name))
            value = properties[property_name]
            if same_value(value, property_value, get_property_as_string):
                return value
            if time.monotonic() >= deadline:
                raise WaitTimeOutException("Visual element property {} on {} was {!r}, expected {!r}, after {} s".format(
                    property_name, self.name, as_string(value) if get_property_as_string else value,
                    property_value, timeout))
            time.sleep(POLL_INTERVAL)
