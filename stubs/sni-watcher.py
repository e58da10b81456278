#!/usr/bin/python3
# STAND-IN for the desktop's tray panel: a bare org.kde.StatusNotifierWatcher on the session bus, so
# the tray program registers its item and menu; prints each registered item's bus name to stdout.
# Start it after dbus-daemon and before the program; stubs/tray-menu then reads and clicks the menu.
import dbus, dbus.service, sys
from dbus.mainloop.glib import DBusGMainLoop
from gi.repository import GLib

DBusGMainLoop(set_as_default=True)
bus = dbus.SessionBus()

class Watcher(dbus.service.Object):
    def __init__(self):
        self.items = []
        name = dbus.service.BusName("org.kde.StatusNotifierWatcher", bus)
        super().__init__(name, "/StatusNotifierWatcher")

    @dbus.service.method("org.kde.StatusNotifierWatcher", in_signature="s", out_signature="", sender_keyword="sender")
    def RegisterStatusNotifierItem(self, service, sender=None):
        item = service if service.startswith(":") or "." in service else sender
        self.items.append(f"{item} {service}")
        print(f"registered {sender} {service}", flush=True)
        self.StatusNotifierItemRegistered(service)

    @dbus.service.method("org.kde.StatusNotifierWatcher", in_signature="s", out_signature="")
    def RegisterStatusNotifierHost(self, service):
        pass

    @dbus.service.signal("org.kde.StatusNotifierWatcher", signature="s")
    def StatusNotifierItemRegistered(self, service):
        pass

    @dbus.service.method(dbus.PROPERTIES_IFACE, in_signature="ss", out_signature="v")
    def Get(self, iface, prop):
        return self.GetAll(iface)[prop]

    @dbus.service.method(dbus.PROPERTIES_IFACE, in_signature="s", out_signature="a{sv}")
    def GetAll(self, iface):
        return {"RegisteredStatusNotifierItems": dbus.Array(self.items, signature="s"),
                "IsStatusNotifierHostRegistered": True, "ProtocolVersion": 0}

Watcher()
print("watcher up", flush=True)
GLib.MainLoop().run()
