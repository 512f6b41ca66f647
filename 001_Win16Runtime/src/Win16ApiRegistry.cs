namespace Win16_Runtime;
