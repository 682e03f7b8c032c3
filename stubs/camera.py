# Stand-in de uma câmera IP (um aparelho, que aqui não há): um servidor RTSP no
# GStreamer do Debian que serve uma imagem de teste ao vivo em H.264, em
# rtsp://127.0.0.1:8554/cam. Roda no python3 do Debian: /usr/bin/python3 stubs/camera.py [porta]
import sys

import gi
gi.require_version("Gst", "1.0")
gi.require_version("GstRtspServer", "1.0")
from gi.repository import GLib, Gst, GstRtspServer

Gst.init(None)
porta = sys.argv[1] if len(sys.argv) > 1 else "8554"

servidor = GstRtspServer.RTSPServer()
servidor.set_address("127.0.0.1")
servidor.set_service(porta)

# Um quadro-chave por segundo: o gravador corta os trechos nos quadros-chave.
fabrica = GstRtspServer.RTSPMediaFactory()
fabrica.set_launch(
    "( videotestsrc is-live=true ! video/x-raw,width=640,height=360,framerate=15/1"
    " ! x264enc tune=zerolatency bitrate=500 key-int-max=15 ! rtph264pay name=pay0 pt=96 )")
fabrica.set_shared(True)
servidor.get_mount_points().add_factory("/cam", fabrica)

if servidor.attach(None) == 0:
    sys.exit(f"não consegui abrir a porta {porta}")
print(f"câmera de teste em rtsp://127.0.0.1:{porta}/cam", flush=True)
GLib.MainLoop().run()
