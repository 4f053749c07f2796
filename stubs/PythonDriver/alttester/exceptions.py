"""
Stand-in for the driver SDK's Python package, written from the code the recorder generates: the
exceptions. The app under test names the one to raise in an answer's error "type" (format: top of
stubs/Server/Program.cs); an unknown type raises AltException.
"""


class AltException(Exception):
    pass


class ConnectionException(AltException):
    pass


class CommandResponseTimeoutException(AltException):
    pass


class WaitTimeOutException(AltException):
    pass


class NotFoundException(AltException):
    pass


class AltCameraNotFoundException(AltException):
    pass


class ComponentNotFoundException(AltException):
    pass


class PropertyNotFoundException(AltException):
    pass


class NullReferenceException(AltException):
    pass


def from_error(error):
    """The exception for an answer's {"type": ..., "message": ...}."""
    kind = globals().get(error.get("type"))
    if not (isinstance(kind, type) and issubclass(kind, AltException)):
        kind = AltException
    return kind(error.get("message"))
