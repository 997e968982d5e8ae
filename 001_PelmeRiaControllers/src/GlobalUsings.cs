global using MeasuringQuantities = Fentevo.SDK.V9.SDKV9Table;
