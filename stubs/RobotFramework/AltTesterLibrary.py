"""
Stand-in for the driver SDK's Robot Framework library, written from the keywords that the recorder's Robot
output calls. Each keyword calls the driver package's stand-in (stubs/PythonDriver, import name alttester);
it speaks to no server itself. Robot hands cells over as text, so numbers and key names are converted here.
"""
from alttester import AltDriver, AltKeyCode, By


class AltTesterLibrary:

    def __init__(self):
        self._driver = None

    def initialize_altdriver(self, host="127.0.0.1", port=13000, app_name="__default__", secure_mode=False, app_id=None):
        self._driver = AltDriver(host=host, port=int(port), app_name=app_name, secure_mode=secure_mode, app_id=app_id)

    def stop_altdriver(self):
        # The suite teardown runs after a failed setup too, with no driver to stop.
        if self._driver is not None:
            self._driver.stop()

    def find_object(self, by, value):
        return self._driver.find_object(By[by], value)

    def click(self, alt_object):
        alt_object.click()

    def tap(self, alt_object):
        alt_object.tap()

    def get_screen_position(self, alt_object):
        return alt_object.get_screen_position()

    def hold_button(self, coordinates, duration):
        self._driver.hold_button(coordinates, float(duration))

    def swipe(self, start, end, duration):
        self._driver.swipe(start, end, float(duration))

    def move_mouse(self, coordinates, duration):
        self._driver.move_mouse(coordinates, float(duration))

    def key_down(self, key_code):
        self._driver.key_down(AltKeyCode[key_code])

    def key_up(self, key_code):
        self._driver.key_up(AltKeyCode[key_code])

    def begin_touch(self, coordinates):
        return self._driver.begin_touch(coordinates)

    def move_touch(self, finger_id, coordinates):
        self._driver.move_touch(int(finger_id), coordinates)

    def end_touch(self, finger_id):
        self._driver.end_touch(int(finger_id))

    def set_text(self, alt_object, text):
        return alt_object.set_text(text)

    def wait_for_component_property(self, alt_object, component_name, property_name, property_value, assembly,
                                    timeout=20, get_property_as_string=False, max_depth=2):
        return alt_object.wait_for_component_property(component_name, property_name, property_value, assembly,
                                                      float(timeout), get_property_as_string, int(max_depth))

    def wait_for_visual_element_property(self, alt_object, property_name, property_value, timeout=20,
                                         get_property_as_string=False):
        return alt_object.wait_for_visual_element_property(property_name, property_value, float(timeout),
                                                           get_property_as_string)
