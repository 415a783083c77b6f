/*
 * Holds two GLSL 330 sources that an OpenGL program compiles together, one for the vertex stage
 * and one for the fragment stage. The vertex stage moves each vertex by uModel and then uViewProj,
 * and passes four values to the fragment stage: world position, normal, object-space position and
 * UV. These are matched by the names vWorld, vNormal, vObj and vUV, so renaming one in either
 * string needs the same change in the other. The fragment stage picks a path from uMode and adds
 * up ambient light, light bounced off the cloth, and panel, point or cone lights, each with its
 * own analytic shadow. It then applies exposure, a tone curve, gamma 1/2.2 and screen-fixed
 * dither.
 */
namespace Solvafen.App.Rendering;

/// <summary>
/// Shader OpenGL: luci puntiformi, lampade a cono e pannelli luminosi, riflessi morbidi, ombre a campionamento, usura e umidita' del panno.
/// </summary>
internal static class Shaders
{
    /// <summary>
    /// Attribute locations 0, 1 and 2 must match the vertex buffer layout of position, normal and
    /// UV. The position goes to world space through uModel before uViewProj is applied, so
    /// uViewProj takes world coordinates. The normal gets only the upper 3x3 of uModel and is
    /// renormalized in the fragment stage. vObj keeps the untransformed position, which the
    /// fragment stage normalizes to place ball marks that turn with the ball. vUV is passed
    /// unscaled, so the halo mode can read it as 0..1, while texture lookups multiply it by
    /// uUvScale.
    /// </summary>
    public const string Vertex = @"#version 330 core
layout(location = 0) in vec3 aPos;
layout(location = 1) in vec3 aNormal;
layout(location = 2) in vec2 aUV;
uniform mat4 uModel;
uniform mat4 uViewProj;
out vec3 vWorld;
out vec3 vNormal;
out vec3 vObj;
out vec2 vUV;
void main() {
    vec4 w = uModel * vec4(aPos, 1.0);
    vWorld = w.xyz;
    vNormal = mat3(uModel) * aNormal;
    vObj = aPos;
    vUV = aUV;
    gl_Position = uViewProj * w;
}";

    /// <summary>
    /// Lights are told apart by uLightCone[i].w. Below -3.5 the light is a rectangular panel sized
    /// by uLightSize. Below -2.5 it is a table lamp whose cone is the shared uSpotDir with
    /// uSpotCosInner/Outer. Up to -1.5 it is a room point light that skips ball shadows. Any higher
    /// value is a cone, with w as its outer cosine. Point and cone lights fall off as 0.74/max(d²,
    /// 0.25), so a light 2 m away gives 0.185, and anything nearer than 0.5 m is held at 2.96.
    /// Counts must stay within the array sizes: 8 lights, 32 occluders and 16 capsules.
    /// </summary>
    public const string Fragment = @"#version 330 core
in vec3 vWorld;
in vec3 vNormal;
in vec3 vObj;
in vec2 vUV;
out vec4 FragColor;

uniform vec4 uColor;
uniform float uRoughness;
uniform float uMetallic;
uniform vec3 uCamera;
uniform int uDebugOff;        // F3: pezzi spenti per misurare (1 ombre delle luci, 2 ombre del tetto, 4 luce dal panno, 8 tetto)
uniform int uMode;            // 0 standard, 1 panno, 2 bilia con segni, 3 non illuminato
uniform int uLightCount;
uniform vec3 uLightPos[8];
uniform vec3 uLightColor[8];
// cono di ogni luce: xyz direzione, w coseno esterno; w = -3 lampade del tavolo (cono regolabile), w = -2 luce puntiforme,
// w = -4 pannello luminoso rettangolare (orizzontale, verso il basso, lati in uLightSize)
uniform vec4 uLightCone[8];
uniform float uLightConeInner[8];
uniform vec3 uClothColor;     // colore medio del panno (lineare): la luce che rimanda verso l'alto
uniform vec4 uLightSize[8];   // pannello: xy = lati lungo X e lungo Z (m), zw = celle della griglia dei diffusori (0 = piena)
uniform vec3 uAmbient;
uniform int uOccluderCount;
uniform vec4 uOccluders[32];  // xyz centro, w raggio
uniform int uSelfOccluder;
// birilli come capsule (segmento base-cima con raggio), solo per l'ombra finta di contatto (pinContactAO): leggera
uniform int uCapsuleCount;
uniform vec4 uCapA[16];       // xyz base, w raggio
uniform vec4 uCapB[16];       // xyz cima
uniform int uCapsuleSelfBase; // indice di uSelfOccluder del primo birillo
uniform vec3 uPinArea;        // cerchio (x, z, raggio) che contiene tutti i birilli: fuori niente calcolo
// texture PBR (GeneraFX): colore sRGB, normal map OpenGL +Y, roughness in grigio
uniform sampler2D uBaseTex;
uniform sampler2D uNormalTex;
uniform sampler2D uRoughTex;
uniform int uHasBase;
uniform int uHasNormal;
uniform int uHasRough;
uniform vec2 uUvScale;
// ombra del mobile su pavimento e pareti (scatola del tavolo, lampade a disco)
uniform int uReceiveTable;
uniform vec3 uTableMin;
uniform vec3 uTableMax;
uniform float uLightRadius;
// lampade con paralume: luce in un cono verso il basso
uniform vec3 uSpotDir;
uniform vec3 uEmissive;       // luce propria (diffusori e opaline delle lampade)
uniform int uEmissiveFromBase; // 1 = la luce propria ha i colori della texture (schermi)
uniform float uSpotCosInner;
uniform float uSpotCosOuter;
uniform int uMarkStyle;       // segni sulla bilia: 1 cerchietti, 2 striscette
uniform float uMarkHalf;      // seno del raggio angolare del segno (mezza larghezza della striscetta)
uniform float uMarkCosInner;
uniform float uMarkCosOuter;
uniform vec2 uClothHalf;      // mezza lunghezza (x) e mezza larghezza (z) del piano di gioco
uniform vec3 uClothSpots;     // x dei punti di piazzamento (consumati di piu'), sull'asse lungo
uniform float uClothWear;     // usura 0 (nuovo) .. 1 (molto consumato)
uniform float uClothWetCenter; // umidita' vista al centro: >0 bagnato, <0 secco, 0 regolamentare
uniform float uClothWetEdge;   // e lungo le sponde

bool hitBox(vec3 ro, vec3 rd, float maxT) {
    vec3 inv = 1.0 / rd;
    vec3 t0 = (uTableMin - ro) * inv, t1 = (uTableMax - ro) * inv;
    vec3 tmin = min(t0, t1), tmax = max(t0, t1);
    float tn = max(max(tmin.x, tmin.y), tmin.z);
    float tf = min(min(tmax.x, tmax.y), tmax.z);
    return tf > max(tn, 0.0) && tn < maxT;
}

// frazione del disco luminoso (raggio uLightRadius) visibile oltre il tavolo: penombra morbida
float tableShadow(vec3 p, vec3 lightPos) {
    if (uReceiveTable == 0) return 1.0;
    float lit = 0.0;
    const int N = 12;
    for (int k = 0; k < N; k++) {
        float a = 6.2831853 * (float(k) + 0.5) / float(N);
        float r = uLightRadius * (k % 2 == 0 ? 0.45 : 0.95);
        vec3 lp = lightPos + vec3(cos(a) * r, 0.0, sin(a) * r);
        vec3 d = lp - p;
        float len = length(d);
        if (!hitBox(p, d / len, len)) lit += 1.0;
    }
    return lit / float(N);
}

// poca luce indiretta sotto il mobile: il pavimento si scurisce verso il centro dell'impronta
float tableAmbientOcclusion(vec3 p) {
    if (uReceiveTable == 0) return 1.0;
    vec2 halfSize = (uTableMax.xz - uTableMin.xz) * 0.5;
    vec2 c = (uTableMax.xz + uTableMin.xz) * 0.5;
    vec2 q = abs(p.xz - c) - halfSize;
    float sd = length(max(q, 0.0)) + min(max(q.x, q.y), 0.0);   // distanza con segno dal bordo
    return mix(0.18, 1.0, smoothstep(-0.35, 0.25, sd));
}

// ombra di contatto dei birilli, come un'occlusione ambientale: il panno (e cio' che tocca il birillo) si scurisce
// morbido avvicinandosi al birillo, di piu' vicino alla base
float pinContactAO(vec3 p) {
    if (length(p.xz - uPinArea.xy) > uPinArea.z) return 1.0;
    float ao = 1.0;
    for (int j = 0; j < uCapsuleCount; j++) {
        if (uSelfOccluder == uCapsuleSelfBase + j) continue;
        vec3 a = uCapA[j].xyz, v = uCapB[j].xyz - a;
        float r = uCapA[j].w;
        float u = clamp(dot(p - a, v) / max(dot(v, v), 1e-10), 0.0, 1.0);
        float d = length(p - (a + v * u));
        float k = 1.0 - smoothstep(r, r + 0.012, d);
        ao *= 1.0 - 0.55 * k * (1.0 - 0.6 * u);
    }
    return ao;
}

// riferimento tangente dalle derivate (Schueler): niente tangenti nei modelli
mat3 cotangentFrame(vec3 N, vec3 p, vec2 uv) {
    vec3 dp1 = dFdx(p), dp2 = dFdy(p);
    vec2 duv1 = dFdx(uv), duv2 = dFdy(uv);
    vec3 dp2perp = cross(dp2, N), dp1perp = cross(N, dp1);
    vec3 T = dp2perp * duv1.x + dp1perp * duv2.x;
    vec3 B = dp2perp * duv1.y + dp1perp * duv2.y;
    float invmax = inversesqrt(max(max(dot(T, T), dot(B, B)), 1e-20));
    return mat3(T * invmax, B * invmax, N);
}

float hash(vec2 p) { return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453); }
float noise(vec2 p) {
    vec2 i = floor(p), f = fract(p);
    float a = hash(i), b = hash(i + vec2(1, 0)), c = hash(i + vec2(0, 1)), d = hash(i + vec2(1, 1));
    vec2 u = f * f * (3.0 - 2.0 * f);
    return mix(mix(a, b, u.x), mix(c, d, u.x), u.y);
}

float shadow(vec3 p, vec3 lightPos) {
    vec3 dir = lightPos - p;
    float len = length(dir);
    dir /= len;
    float s = 1.0;
    for (int i = 0; i < uOccluderCount; i++) {
        if (i == uSelfOccluder) continue;
        vec3 c = uOccluders[i].xyz;
        float r = uOccluders[i].w;
        float t = dot(c - p, dir);
        if (t <= 0.0 || t >= len) continue;
        float d = length(p + dir * t - c);
        // penombra proporzionale alla distanza dall'occlusore (lampada estesa)
        float pen = r * 0.25 + t * 0.06;
        s *= mix(0.25, 1.0, smoothstep(r - pen, r + pen, d));
    }
    return s;
}

// I diffusori sono molto piu' brillanti della media del pannello (la luce esce solo dalle celle): riflesso piu' forte
const float PANEL_GLOSS = 12.0;

// Pannello luminoso (superficie lambertiana rettangolare orizzontale, rivolta in basso): fattore di forma esatto
// dal punto p con normale n (formula di Lambert sui lati del poligono), da 0 a 1.
float panelFormFactor(vec3 p, vec3 n, vec3 c, vec2 hs) {
    vec3 q[4];
    q[0] = c + vec3(-hs.x, 0.0, -hs.y);
    q[1] = c + vec3( hs.x, 0.0, -hs.y);
    q[2] = c + vec3( hs.x, 0.0,  hs.y);
    q[3] = c + vec3(-hs.x, 0.0,  hs.y);
    float sum = 0.0;
    for (int k = 0; k < 4; k++) {
        vec3 a = normalize(q[k] - p);
        vec3 b = normalize(q[(k + 1) % 4] - p);
        vec3 cr = cross(a, b);
        float lc = length(cr);
        if (lc < 1e-6) continue;
        sum += acos(clamp(dot(a, b), -1.0, 1.0)) * dot(n, cr / lc);
    }
    return max(-sum, 0.0) / 6.2831853;
}

// ombra morbida del pannello: media delle ombre delle bilie verso 5 punti della superficie. Solo sul tavolo e appena
// fuori (le bilie non fanno ombra sulle pareti): altrove e' lavoro sprecato, e il pannello illumina tutta la sala.
float panelShadow(vec3 p, vec3 c, vec2 hs) {
    if (abs(p.x) > uClothHalf.x + 0.3 || abs(p.z) > uClothHalf.y + 0.3 || p.y < -0.06 || p.y > 0.3) return 1.0;
    // solo le bilie vicine possono fare ombra in p: il raggio verso il punto piu' lontano del pannello si sposta in
    // orizzontale al massimo di ""slope"" per metro di salita, piu' raggio e penombra (r/4 + 0,06 per metro: <= 0,08).
    // Con 22 bilie (snooker) quasi tutti i pixel ne controllano 0-2 invece di 22 per ognuno dei 5 punti.
    float slope = length(hs) * 0.6 / max(c.y - p.y, 0.05);
    int near[32];
    int n = 0;
    for (int i = 0; i < uOccluderCount; i++) {
        vec4 o = uOccluders[i];
        if (i == uSelfOccluder || o.w <= 0.0) continue;
        float reach = o.w * 1.25 + 0.08 + max(o.y + o.w - p.y, 0.0) * slope;
        vec2 dxz = o.xz - p.xz;
        if (dot(dxz, dxz) < reach * reach) near[n++] = i;
    }
    if (n == 0) return 1.0;
    float sum = 0.0;
    for (int k = 0; k < 5; k++) {
        // centro e quattro punti a 0,6 della mezza misura
        vec2 off = k == 0 ? vec2(0.0) : vec2(k == 1 || k == 4 ? -0.6 : 0.6, k < 3 ? -0.6 : 0.6) * hs;
        vec3 dir = c + vec3(off.x, 0.0, off.y) - p;
        float len = length(dir);
        dir /= len;
        float s = 1.0;
        for (int j = 0; j < n; j++) {
            vec3 oc = uOccluders[near[j]].xyz;
            float r = uOccluders[near[j]].w;
            float t = dot(oc - p, dir);
            if (t <= 0.0 || t >= len) continue;
            float d = length(p + dir * t - oc);
            float pen = r * 0.25 + t * 0.06;
            s *= mix(0.25, 1.0, smoothstep(r - pen, r + pen, d));
        }
        sum += s;
    }
    return sum * 0.2;
}

// ombra del tavolo sotto il piano di gioco (pavimento, gambe, tasche): frazione di 5 punti del pannello che si
// vedono senza attraversare il mobile; sopra il panno il tavolo non fa ombra
float panelTableShadow(vec3 p, vec3 c, vec2 hs) {
    if (p.y > -0.02) return 1.0;
    float lit = 0.0;
    for (int k = 0; k < 5; k++) {
        vec2 o = k == 0 ? vec2(0.0) : vec2((k % 2 == 0 ? 0.6 : -0.6) * hs.x, (k < 3 ? 0.6 : -0.6) * hs.y);
        vec3 d = c + vec3(o.x, 0.0, o.y) - p;
        float len = length(d);
        if (!hitBox(p, d / len, len)) lit += 1.0;
    }
    return lit * 0.2;
}

// luce che arriva sul panno nel punto q (normale in alto), senza ombre: serve per la luce che il panno rimanda
vec3 clothIrradiance(vec3 q) {
    vec3 e = vec3(0.0);
    for (int i = 0; i < uLightCount; i++) {
        vec4 cone = uLightCone[i];
        if (cone.w < -3.5) {
            vec2 hs = uLightSize[i].xy * 0.5;
            e += uLightColor[i] * 0.74 * 3.14159265 * panelFormFactor(q, vec3(0.0, 1.0, 0.0), uLightPos[i], hs) / max(4.0 * hs.x * hs.y, 1e-4);
            continue;
        }
        vec3 l = uLightPos[i] - q;
        float dist = length(l);
        l /= dist;
        float att = 0.74 / max(dist * dist, 0.25);
        if (cone.w < -2.5) att *= smoothstep(uSpotCosOuter, uSpotCosInner, dot(-l, uSpotDir));
        else if (cone.w > -1.5) att *= smoothstep(cone.w, uLightConeInner[i], dot(-l, cone.xyz));
        e += uLightColor[i] * att * max(l.y, 0.0);
    }
    return e;
}

// dithering prima dei 8 bit dello schermo: rumore triangolare di circa +-1 livello, fisso sullo schermo
// (niente sfarfallio e si comprime bene nei video). Toglie gli anelli di luce sui gradienti lisci del panno.
float hash12(vec2 p) {
    vec3 p3 = fract(vec3(p.xyx) * 0.1031);
    p3 += dot(p3, p3.yzx + 33.33);
    return fract((p3.x + p3.y) * p3.z);
}
vec3 dither8(vec3 c) {
    vec2 q = gl_FragCoord.xy;
    vec3 n = vec3(hash12(q), hash12(q + 17.3), hash12(q + 41.7))
           + vec3(hash12(q + 73.1), hash12(q + 91.9), hash12(q + 113.5)) - 1.0;
    return c + n / 255.0;
}

void main() {
    vec3 base = uColor.rgb;
    if (uMode == 3) { FragColor = vec4(pow(base, vec3(1.0/2.2)), uColor.a); return; }
    if (uMode == 4) {
        // alone della lampada: gradiente radiale morbido, sommato alla scena
        float d = length(vUV * 2.0 - 1.0);
        float a = exp(-d * d * 5.0) * (1.0 - smoothstep(0.85, 1.0, d));
        FragColor = vec4(uColor.rgb * a * uColor.a, a * uColor.a);
        return;
    }
    vec3 n = normalize(vNormal);
    if (!gl_FrontFacing) n = -n;
    vec2 uv = vUV * uUvScale;
    float rough = uRoughness;
    if (uHasBase == 1) {
        vec4 tex = texture(uBaseTex, uv);
        // taglio sull'alfa: i vuoti delle texture traforate (rete delle buche dello snooker) non si disegnano
        if (tex.a < 0.5) discard;
        base = tex.rgb;
    }
    if (uHasRough == 1) rough = clamp(texture(uRoughTex, uv).r, 0.02, 1.0);
    if (uHasNormal == 1) {
        vec3 tn = texture(uNormalTex, uv).xyz * 2.0 - 1.0;
        n = normalize(cotangentFrame(n, vWorld, uv) * tn);
    }
    if (uMode == 1 && uHasBase == 0) {
        float fib = noise(vUV * 900.0) * 0.5 + noise(vUV * 2400.0) * 0.5;
        base *= 0.92 + 0.16 * fib;
    }
    if (uMode == 2) {
        // 6 segni neri solidali con la bilia, sui tre assi (poli e 4 punti dell'equatore)
        vec3 o = normalize(vObj);
        vec3 a = abs(o);
        float mark = 0.0;
        if (uMarkStyle == 1) {
            float c = max(max(a.x, a.y), a.z);   // coseno dell'angolo dall'asse piu' vicino
            mark = smoothstep(uMarkCosOuter, uMarkCosInner, c);
        } else if (uMarkStyle == 2) {
            // striscetta lunga 3 volte la larghezza, girata in modo diverso su ogni asse
            vec2 q = (a.x >= a.y && a.x >= a.z) ? o.yz : (a.y >= a.z ? o.zx : o.xy);
            float e = max(fwidth(q.x), 1e-4);
            mark = (1.0 - smoothstep(uMarkHalf - e, uMarkHalf + e, abs(q.x)))
                 * (1.0 - smoothstep(3.0 * uMarkHalf - e, 3.0 * uMarkHalf + e, abs(q.y)));
        }
        base = mix(base, vec3(0.015), mark);
    }
    if (uMode == 1) {
        // usura: colore sbiadito a chiazze, piu' forte sul corridoio dell asse lungo e sui punti; pelo schiacciato e lucido
        vec2 p = vWorld.xz;
        float zones = noise(p * 2.6) * 0.6 + noise(p * 8.0 + 17.0) * 0.4;
        float lane = exp(-p.y * p.y / 0.03);
        float spots = 0.0;
        for (int k = 0; k < 3; k++) { vec2 q = p - vec2(uClothSpots[k], 0.0); spots += exp(-dot(q, q) / 0.004); }
        float w = uClothWear * clamp(zones * 1.1 - 0.25 + lane * 0.35 + spots * 0.6, 0.0, 1.0);
        vec3 grey = vec3(dot(base, vec3(0.30, 0.59, 0.11)));
        vec3 faded = mix(base, grey, 0.55) * 1.35 + 0.015;
        base = mix(base, faded, w * 0.75);
        rough = mix(rough, rough * 0.55, w * 0.6);
        // umidita': piu' vicino alle sponde (l'ardesia scaldata asciuga il centro), con bordo irregolare
        vec2 d = uClothHalf - abs(p);
        float edge = min(d.x, d.y) + (noise(p * 5.0 + 3.0) - 0.5) * 0.10;
        float rim = 1.0 - smoothstep(0.02, 0.38, edge);
        float wet = mix(uClothWetCenter, uClothWetEdge, rim) * (0.85 + 0.3 * noise(p * 3.3 + 9.0));
        if (wet > 0.0) {
            base = pow(max(base, vec3(1e-4)), vec3(1.0 + 0.7 * wet)) * (1.0 - 0.4 * wet);   // piu' scuro e saturo
            rough = mix(rough, rough * 0.7, wet);
        } else {
            base = mix(base, faded, -wet * 0.35);   // secco: spento e opaco
            rough = min(1.0, rough * (1.0 - 0.3 * wet));
        }
    }
    vec3 v = normalize(uCamera - vWorld);
    float shininess = mix(512.0, 8.0, rough);
    float specStrength = (1.0 - rough) * (1.0 - rough);
    vec3 col = uAmbient * base * tableAmbientOcclusion(vWorld);
    // luce rimandata dal panno su bilie, birilli e gomme (sopra il panno, dentro il tavolo): diffusa sulla parte che
    // guarda in basso (piano infinito: (1 - n.y) / 2) e riflessa dalla vernice. Una piccola parte neutra e' la luce
    // rimbalzata dalla sala.
    if ((uDebugOff & 4) == 0 && uMode != 1 && vWorld.y > 0.001 && vWorld.y < 0.15 && abs(vWorld.x) < uClothHalf.x && abs(vWorld.z) < uClothHalf.y) {
        vec3 lb = (uClothColor + vec3(0.04)) * clothIrradiance(vec3(vWorld.x, 0.0, vWorld.z)) / 3.14159265;
        col += base * (1.0 - uMetallic) * lb * 3.14159265 * (1.0 - n.y) * 0.5;
        vec3 rb = reflect(-v, n);
        if (rb.y < 0.0) {
            float fresB = 0.04 + 0.96 * pow(1.0 - max(dot(n, v), 0.0), 5.0);
            col += mix(vec3(1.0), base, uMetallic) * fresB * specStrength * lb;
        }
    }
    for (int i = 0; i < uLightCount; i++) {
        if (uLightCone[i].w < -3.5) {
            if ((uDebugOff & 8) != 0) continue;
            // pannello: luce da tutta la superficie (uniforme sul tavolo). Il riflesso e' l'immagine del pannello
            // vista nello specchio della superficie: luminosita' del pannello per la riflessione della vernice (Fresnel),
            // bordo netto sulle superfici lucide e sfumato su quelle ruvide.
            vec2 hs = uLightSize[i].xy * 0.5;
            vec3 c = uLightPos[i];
            float area = max(4.0 * hs.x * hs.y, 1e-4);
            float ff = panelFormFactor(vWorld, n, c, hs);
            vec3 r = reflect(-v, n);
            float mirror = 0.0;
            if (r.y > 1e-3) {
                float t = (c.y - vWorld.y) / r.y;
                vec2 hit = vWorld.xz + r.xz * t - c.xz;
                vec2 out2 = max(abs(hit) - hs, 0.0);
                float blur = max(0.003, rough * rough * t * 2.0);
                mirror = 1.0 - smoothstep(0.0, blur, length(out2));
                // griglia dei diffusori: le barre scure (25 mm) dividono il riflesso in macchie, una per cella
                if (uLightSize[i].z > 0.5 && uLightSize[i].w > 0.5) {
                    vec2 cell = 2.0 * hs / uLightSize[i].zw;
                    vec2 f = mod(hit + hs, cell);
                    vec2 bar = min(f, cell - f);
                    mirror *= smoothstep(0.0125, 0.0125 + blur, bar.x) * smoothstep(0.0125, 0.0125 + blur, bar.y);
                }
            }
            if (ff <= 0.0 && mirror <= 0.0) continue;
            float sh = (uDebugOff & 2) != 0 ? 1.0 : panelShadow(vWorld + n * 0.0005, c, hs) * panelTableShadow(vWorld + n * 0.002, c, hs);
            float radiance = 0.74 / area;          // stessa scala della luce diffusa: E = pi * ff * radiance
            float fres = 0.04 + 0.96 * pow(1.0 - max(dot(n, v), 0.0), 5.0);
            vec3 specCol = mix(vec3(1.0), base, uMetallic);
            col += uLightColor[i] * radiance * sh * (base * (1.0 - uMetallic) * 3.14159265 * ff
                                                    + specCol * fres * specStrength * mirror * PANEL_GLOSS);
            continue;
        }
        vec3 l = uLightPos[i] - vWorld;
        float dist = length(l);
        l /= dist;
        // legge dell'inverso del quadrato, normalizzata a 1 m (il panno sta circa a 1 m dalle lampade)
        float att = 0.74 / max(dist * dist, 0.25);
        vec4 cone = uLightCone[i];
        if (cone.w < -2.5) att *= smoothstep(uSpotCosOuter, uSpotCosInner, dot(-l, uSpotDir));
        else if (cone.w > -1.5) att *= smoothstep(cone.w, uLightConeInner[i], dot(-l, cone.xyz));
        if (att <= 0.0) continue;
        float ndl = max(dot(n, l), 0.0);
        if (ndl <= 0.0) continue;
        // le luci a punto della sala (applique) illuminano ma non fanno ombra alle bilie: basse e lontane, ombre lunghe
        // su tutto il panno da controllare con ogni bilia per ogni pixel (lo snooker scattava); l'ombra sotto le bilie la
        // fanno le lampade del tavolo. L'ombra del mobile sul pavimento resta.
        bool roomPoint = cone.w > -2.5 && cone.w < -1.5;
        float sh = (uDebugOff & 1) != 0 ? 1.0 : (roomPoint ? 1.0 : shadow(vWorld + n * 0.0005, uLightPos[i])) * tableShadow(vWorld + n * 0.002, uLightPos[i]);
        vec3 h = normalize(l + v);
        float spec = pow(max(dot(n, h), 0.0), shininess) * specStrength * (shininess + 8.0) / 64.0;
        float fres = 0.04 + 0.96 * pow(1.0 - max(dot(n, v), 0.0), 5.0);
        vec3 specCol = mix(vec3(1.0), base, uMetallic);
        col += uLightColor[i] * att * sh * (base * ndl * (1.0 - uMetallic) + specCol * spec * (0.25 + 0.5 * fres));
    }
    if (uCapsuleCount > 0 && vWorld.y < 0.06) col *= pinContactAO(vWorld);
    col += uEmissiveFromBase == 1 ? uEmissive * base : uEmissive;
    col *= 0.9;                           // esposizione
    col = (col * (2.51 * col + 0.03)) / (col * (2.43 * col + 0.59) + 0.14);   // ACES (Narkowicz)
    FragColor = vec4(dither8(pow(col, vec3(1.0/2.2))), uColor.a);
}";
}
