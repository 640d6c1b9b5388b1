#!/usr/bin/env python3
"""Stand-in for SQL Server (connection string VUIServicesDapper): a small TDS server on 127.0.0.1:14330
that keeps its data in SQLite, in memory. It loads src/Esquema.sql and runs the SQL of iDatosTramites as
written: sp_executesql RPCs with NVARCHAR, VARBINARY, DECIMAL and INT parameters; only what those need."""
import os, re, socketserver, sqlite3, struct, threading
from decimal import Decimal

ESQUEMA = os.path.join(os.path.dirname(os.path.abspath(__file__)), '..', 'src', 'Esquema.sql')
COLACION = bytes.fromhex('0904d00034')
db = sqlite3.connect(':memory:', check_same_thread=False, isolation_level=None)
candado = threading.Lock()
procedimientos, tipos = {}, {}


def a_sqlite(sql):
    sql = re.sub(r'(\[?\w+\]?\.)?\[?dbo\]?\.', '', sql)
    sql = re.sub(r'INT IDENTITY\(1,1\)', 'INTEGER', sql, flags=re.I)
    return sql.replace('(MAX)', '').replace('SCOPE_IDENTITY()', 'last_insert_rowid()')


for lote in re.split(r'^GO\s*$', open(ESQUEMA).read(), flags=re.M):
    m = re.match(r'\s*CREATE PROCEDURE (\w+)(.*?)\bAS\b(.*)', lote, re.S | re.I)
    if m:
        procedimientos[m.group(1).lower()] = (re.findall(r'@(\w+)', m.group(2)), [s for s in a_sqlite(m.group(3)).split(';') if s.strip()])
    elif lote.strip():
        tipos.update((c.lower(), t.upper()) for c, t in re.findall(r'^\s*(\w+) (NVARCHAR|VARBINARY|DECIMAL|INT)\b', lote, re.M | re.I))
        db.execute(a_sqlite(lote))


def ejecutar(sql, valores):
    """Runs one statement, or the body of the procedure that EXEC names with its arguments in order."""
    m = re.match(r'\s*EXEC (\w+)(.*)', sql, re.S | re.I)
    if m:
        nombres, sentencias = procedimientos[m.group(1).lower()]
        valores = dict(zip(nombres, (valores[a] for a in re.findall(r'@(\w+)', m.group(2)))))
    else:
        sentencias = [a_sqlite(sql)]
    resultados = []
    for sentencia in sentencias:
        cursor = db.execute(sentencia, valores)
        resultados.append((cursor.description, cursor.fetchall(), cursor.rowcount))
    return resultados


def b_varchar(texto):
    return bytes([len(texto)]) + texto.encode('utf-16-le')


def hecho(estado, filas=0):
    return struct.pack('<BHHQ', 0xFD, estado, 0, filas)


def error(mensaje):
    cuerpo = struct.pack('<iBBH', 50000, 1, 16, len(mensaje)) + mensaje.encode('utf-16-le') + b_varchar('stub') + b_varchar('') + struct.pack('<i', 1)
    return b'\xaa' + struct.pack('<H', len(cuerpo)) + cuerpo + hecho(0x02)


def token(codigo, cuerpo):
    return bytes([codigo]) + struct.pack('<H', len(cuerpo)) + cuerpo


PRELOGIN = bytes.fromhex('00000b000601001100 01ff 0f0000000000 02')
LOGIN = (token(0xAD, b'\x01\x74\x00\x00\x04' + b_varchar('stub') + bytes(4)) + token(0xE3, b'\x01' + b_varchar('VUIServices') + b'\x00')
         + token(0xE3, b'\x07\x05' + COLACION + b'\x00') + token(0xE3, b'\x04' + b_varchar('8000') + b'\x00') + hecho(0))
TIPOS = {'NVARCHAR': b'\xe7\xff\xff' + COLACION, 'VARBINARY': b'\xa5\xff\xff', 'DECIMAL': b'\x6a\x09\x12\x02', 'INT': b'\x26\x04'}


def valor(tipo, v):
    if tipo == 'INT':
        return b'\x00' if v is None else struct.pack('<Bi', 4, v)
    if tipo == 'DECIMAL':
        return b'\x00' if v is None else struct.pack('<BBQ', 9, v >= 0, abs(int(round(Decimal(str(v)) * 100))))
    if v is None:
        return b'\xff' * 8
    v = v.encode('utf-16-le') if isinstance(v, str) else bytes(v)
    return struct.pack('<Q', len(v)) + (struct.pack('<I', len(v)) + v if v else b'') + bytes(4)


def responder(sql, valores):
    try:
        with candado:
            resultados = ejecutar(sql, valores)
    except Exception as e:
        return error(str(e))
    salida = b''
    for i, (descripcion, filas, cuenta) in enumerate(resultados):
        if descripcion:
            columnas = [(d[0], tipos.get(d[0].lower(), 'NVARCHAR')) for d in descripcion]
            salida += b'\x81' + struct.pack('<H', len(columnas)) + b''.join(struct.pack('<IH', 0, 1) + TIPOS[t] + b_varchar(n) for n, t in columnas)
            salida += b''.join(b'\xd1' + b''.join(valor(t, v) for (n, t), v in zip(columnas, fila)) for fila in filas)
            cuenta = len(filas)
        salida += hecho(0x10 | (i < len(resultados) - 1), max(cuenta, 0))
    return salida


def leer_rpc(datos):
    """sp_executesql by ProcID: ALL_HEADERS, @stmt, @params, then the named parameters."""
    p = struct.unpack_from('<I', datos)[0] + 6
    valores = []
    while p < len(datos):
        nombre = datos[p + 1:p + 1 + 2 * datos[p]].decode('utf-16-le')
        p += 2 + 2 * datos[p]
        tipo = datos[p]
        if tipo in (0xE7, 0xA5):
            largo = struct.unpack_from('<H', datos, p + 1)[0]
            p += 8 if tipo == 0xE7 else 3
            if largo == 0xFFFF:
                v = None if struct.unpack_from('<Q', datos, p)[0] == 2 ** 64 - 1 else b''
                p += 8
                while v is not None:
                    n = struct.unpack_from('<I', datos, p)[0]
                    v, p = v + datos[p + 4:p + 4 + n], p + 4 + n
                    if n == 0:
                        break
            else:
                n = struct.unpack_from('<H', datos, p)[0]
                v, p = (None, p + 2) if n == 0xFFFF else (datos[p + 2:p + 2 + n], p + 2 + n)
            if v is not None and tipo == 0xE7:
                v = v.decode('utf-16-le')
        elif tipo == 0x26:
            n = datos[p + 2]
            v = int.from_bytes(datos[p + 3:p + 3 + n], 'little', signed=True) if n else None
            p += 3 + n
        elif tipo in (0x6A, 0x6C):
            escala, n = datos[p + 3], datos[p + 4]
            v = float((1 if datos[p + 5] else -1) * Decimal(int.from_bytes(datos[p + 6:p + 5 + n], 'little')).scaleb(-escala)) if n else None
            p += 5 + n
        else:
            raise ValueError('tipo de parámetro no soportado: 0x%02X' % tipo)
        valores.append((nombre.lstrip('@'), v))
    return valores[0][1], dict(valores[2:])


class Sesion(socketserver.StreamRequestHandler):
    def handle(self):
        while True:
            tipo, datos = None, b''
            while True:
                cabecera = self.rfile.read(8)
                if len(cabecera) < 8:
                    return
                tipo, estado, largo = struct.unpack('>BBH', cabecera[:4])
                datos += self.rfile.read(largo - 8)
                if estado & 1:
                    break
            try:
                respuesta = {0x12: PRELOGIN, 0x10: LOGIN, 0x06: hecho(0x20)}.get(tipo) or responder(*leer_rpc(datos))
            except Exception as e:
                respuesta = error(str(e))
            for i in range(0, len(respuesta), 4088):
                parte = respuesta[i:i + 4088]
                self.wfile.write(struct.pack('>BBHHBB', 4, i + 4088 >= len(respuesta), len(parte) + 8, 0, 1, 0) + parte)


if __name__ == '__main__':
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    socketserver.ThreadingTCPServer(('127.0.0.1', 14330), Sesion).serve_forever()
