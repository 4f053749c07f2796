"""
Stand-in for the driver SDK's Python package (import name alttester), written from the code the
recorder generates: AltDriver, By, AltKeyCode and the objects and exceptions they give. It talks to
the test server stand-in (stubs/Server) in the format at the top of stubs/Server/Program.cs.
"""
from .altdriver import AltDriver, By
from .altobject import AltObject
from .exceptions import (AltCameraNotFoundException, AltException, CommandResponseTimeoutException,
                         ComponentNotFoundException, ConnectionException, NotFoundException,
                         NullReferenceException, PropertyNotFoundException, WaitTimeOutException)
from .keycode import AltKeyCode
