# Marcador de posición de la app de FENDARIO: la app real no está entre estas fuentes.
# Recibe el parámetro que le pasa el lanzador, escribe una línea que lo nombra y termina con 0.
param([string]$RutaExe)

Write-Output "FENDARIO-App: iniciada desde $RutaExe"
exit 0
