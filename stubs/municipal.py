#!/usr/bin/env python3
"""Stand-in for the municipal system's web API (setting BaseURI) on 127.0.0.1:8734. Sign-in is a plain
stand-in that gives a token to any user; the routes of the permits service answer from municipal.json
beside this file and from what they are sent."""
import json, os, uuid
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlsplit, parse_qs

DATOS = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'municipal.json'), encoding='utf-8'))
tokens, tramites = set(), {}


class Municipalidad(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def responder(self, estado, cuerpo):
        datos = json.dumps(cuerpo).encode()
        self.send_response(estado)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(datos)))
        self.end_headers()
        self.wfile.write(datos)

    def autorizado(self):
        return self.headers.get('Authorization', '')[7:] in tokens

    def do_GET(self):
        ruta = urlsplit(self.path)
        consulta = {k: v[0] for k, v in parse_qs(ruta.query).items()}
        if ruta.path == '/api/login/EchoUser':
            return self.responder(200, self.autorizado())
        if not self.autorizado():
            return self.responder(401, 'Token no válido')
        if ruta.path == '/api/tramites/ConstanciaAlDia':
            rubros = DATOS['pendientes'].get(consulta.get('identificacion'), [])
            return self.responder(200, {'AlDia': not rubros, 'Rubros': rubros})
        tabla, clave = {'/api/tramites/PlanoCatastro': ('planos', 'idPredial'), '/api/tramites/ObtenerCatalogo': ('catalogos', 'valor')}.get(ruta.path, ('', ''))
        if consulta.get(clave) in DATOS.get(tabla, {}):
            return self.responder(200, DATOS[tabla][consulta[clave]])
        self.responder(404, 'No existe ' + str(consulta.get(clave)))

    def leer(self):
        if self.headers.get('Transfer-Encoding') != 'chunked':
            return self.rfile.read(int(self.headers.get('Content-Length', 0)))
        datos, n = b'', 1
        while n:
            n = int(self.rfile.readline().split(b';')[0], 16)
            datos += self.rfile.read(n + 2)[:n]
        return datos

    def do_POST(self):
        cuerpo = json.loads(self.leer() or b'null')
        if self.path == '/api/login/Authenticate':
            token = uuid.uuid4().hex
            tokens.add(token)
            return self.responder(200, token)
        if not self.autorizado():
            return self.responder(401, 'Token no válido')
        if self.path == '/api/tramites/RegistroPatente':
            if not (cuerpo or {}).get('IncidentId'):
                return self.responder(400, 'Falta IncidentId')
            tramites[cuerpo['IncidentId']] = cuerpo
            return self.responder(200, 'Trámite ' + cuerpo['IncidentId'] + ' registrado')
        self.responder(404, 'Ruta desconocida')


if __name__ == '__main__':
    ThreadingHTTPServer(('127.0.0.1', 8734), Municipalidad).serve_forever()
