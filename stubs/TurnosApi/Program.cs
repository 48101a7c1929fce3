// Stands in for the turn server at https://api.turnos.example that the Turno page posts to; the real one is
// outside this code. It reads users and waiting turns from the JSON file named by the setting "data" and keeps
// all state in memory. Every answer is a JSON array; what can't be done answers [{id_sucursal: "-1", tipo: why}].
using System.Text.Json;
using System.Text.Json.Serialization;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
builder.Services.AddCors(o => o.AddDefaultPolicy(p => p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
var app = builder.Build();
app.UseCors();

var datos = JsonSerializer.Deserialize<Datos>(File.ReadAllText(app.Configuration["data"]!),
    new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })!;
var espera = datos.Turnos;
var actuales = new Dictionary<(string?, string?), Ficha>();

app.MapPost("/api/proximosTurno", (Pedido p) =>
{
    lock (espera)
        return espera.Where(t => t.IdSucursal == p.IdSucursal && t.Tipo == p.Tipo && (p.Tipo != 2 || t.IdCoordinador == p.IdCoordinador))
            .Select(t => new Proximo(t.Turno, t.Nivel, t.TipoTurno)).ToArray();
});

app.MapPost("/api/turnoActual", (Pedido p) =>
{
    lock (espera)
        return actuales.TryGetValue((p.IdSucursal, p.Modulo), out var t) ? new object[] { new { t.Turno } } : [];
});

app.MapPost("/api/turnoSiguienteCaja", (Pedido p) => Mover(p, p.Caja, t => t.Tipo == 1));
app.MapPost("/api/turnoSiguienteCoordinador", (Pedido p) => Mover(p, p.Nombre, t => t.Tipo == 2 && t.IdCoordinador == p.IdCoordinador));

app.MapPost("/api/turnoOperaciones", (Pedido p) =>
{
    lock (espera)
    {
        var usuario = datos.Usuarios.FirstOrDefault(u => u.IdUsuario == p.Usuario);
        if (usuario == null) return new[] { new { IdSucursal = "0" } };
        usuario.Estatus = p.Estatus;
        return new[] { new { usuario.IdSucursal } };
    }
});

app.Run();

// Moves the module's turn by accion: the queue is the branch's waiting turns that enCola takes.
object[] Mover(Pedido p, string? modulo, Func<Ficha, bool> enCola)
{
    lock (espera)
    {
        var clave = (p.IdSucursal, modulo);
        actuales.TryGetValue(clave, out var actual);
        var cola = espera.Where(t => t.IdSucursal == p.IdSucursal && enCola(t));
        Ficha? siguiente;
        switch (p.Accion)
        {
            case "llamar":
                siguiente = cola.FirstOrDefault();
                if (siguiente == null) return Error("NO HAY TURNOS EN ESPERA");
                break;
            case "adelantar":
                siguiente = cola.FirstOrDefault(t => t.Turno == p.Turno);
                if (siguiente == null) return Error($"EL TURNO {p.Turno} NO ESTÁ EN ESPERA");
                break;
            case "atender":
                if (actual == null) return Error($"EL MÓDULO {modulo} NO TIENE TURNO");
                if (actual.Turno != p.Turno) return Error($"EL TURNO {p.Turno} NO ES EL DEL MÓDULO {modulo}");
                actual.Estatus = "EN ATENCION";
                return Hecho(actual);
            case "cancelar":
                if (actual == null) return Error($"EL MÓDULO {modulo} NO TIENE TURNO");
                actuales.Remove(clave);
                actual.Estatus = "CANCELADO";
                return Hecho(actual);
            case "cerrar":
                actuales.Remove(clave);
                if (actual == null) return [new { p.IdSucursal, Turno = "", Tipo = "CERRADO" }];
                actual.Estatus = "ATENDIDO";
                return Hecho(actual);
            default:
                return Error($"ACCIÓN DESCONOCIDA: {p.Accion}");
        }
        if (actual != null) actual.Estatus = "ATENDIDO";
        espera.Remove(siguiente);
        siguiente.Estatus = "LLAMADO";
        actuales[clave] = siguiente;
        return Hecho(siguiente);
    }
}

static object[] Hecho(Ficha t) => [new { t.IdSucursal, t.Turno, Tipo = t.Estatus }];
static object[] Error(string porque) => [new { IdSucursal = "-1", Tipo = porque }];

record Pedido(string? IdSucursal, int Tipo, string? IdCoordinador, string? Modulo, string? Caja, string? Nombre,
    string? Turno, string? Accion, string? Usuario, string? Estatus);

record Datos(List<Usuario> Usuarios, List<Ficha> Turnos);

class Usuario
{
    public string IdUsuario { get; set; } = "";
    public string IdSucursal { get; set; } = "";
    public string? Estatus { get; set; }
}

class Ficha
{
    public string IdSucursal { get; set; } = "";
    public string Turno { get; set; } = "";
    public string Nivel { get; set; } = "";
    [JsonPropertyName("tipoTurno")] public string TipoTurno { get; set; } = "";
    public int Tipo { get; set; }
    public string? IdCoordinador { get; set; }
    public string? Estatus { get; set; }
}

record Proximo(string Turno, string Nivel, [property: JsonPropertyName("tipoTurno")] string TipoTurno);
